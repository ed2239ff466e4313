/*
 * Uploads one file through UploadFile and reports fragment progress, cancellation and completion
 * to subscribers through events.
 */
using System;

namespace Zendedex.Agent.Bits
{
    internal interface IBitsFileUploader
    {
        void UploadFile();
        event EventHandler<FragmentProcessedEventArgs> FileFragmentUploaded;
        event EventHandler<UploadCancelledEventArgs> UploadCancelled;
        event EventHandler<UploadCompletedEventArgs> UploadCompleted;
    }
}

/*
 * Runs a folder-based upload queue under one base directory. Files that appear in Ready are waited
 * on until they can be opened exclusively, moved to InProgress under a new GUID prefix, and
 * uploaded with an uploader from the factory. After each fragment, a ".bitsprg" file next to the
 * upload records the session and bytes sent, so a later run can resume. A finished file moves to
 * Completed, a failed one to Errored, and RetryErrors sends Errored files back through InProgress.
 * Create keeps one instance per process under a static lock; Stop cancels the shared token and
 * releases it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Unity;

namespace Zendedex.Agent.Bits
{
    internal class BitsService : IBitsService
    {       
        /// <summary>
        /// A progress file is "&lt;upload path&gt;.bitsprg" with two lines: the session id, then
        /// the bytes sent.
        /// </summary>
        private const string ProgressFileExtension = ".bitsprg";
        private readonly string _baseBitsMonitoringDirectory;
        private readonly string _readyBitsFolder;
        private readonly string _inProgressBitsFolder;
        private readonly string _completedBitsFolder;
        private readonly string _erroredBitsFolder;
        private readonly IBitsFileUploaderFactory _uploaderFactory;
        private readonly IBitsClientConfiguration _configuration;
        private readonly IBitsHttpCommunication _bitsHttpCommunication;
        private readonly IBitsLogger _logger;

        /// <summary>
        /// The first call builds and registers the instance; later calls ignore their arguments
        /// until Stop clears _singleton, and then the next call builds a new one.
        /// </summary>
        public static BitsService Create(IBitsFileUploaderFactory uploaderFactory, IBitsClientConfiguration configuration, IBitsHttpCommunication bitsHttpCommunication, IBitsLogger logger)
        {
            lock (_singletonLockObject)
            {
                if (_singleton == null)
                {
                    _singleton = new BitsService(uploaderFactory, configuration, bitsHttpCommunication, logger);
                    Elderen.ServiceLocation.DefaultUnityContainer.RegisterInstance<IBitsService>(_singleton);
                }
            }
            return _singleton;
        }

        /// <summary>
        /// One token for every uploader, so Stop halts all uploads between fragments.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private bool _started = false;
        private FileSystemWatcher _readyWatcher;
        
        private BitsService(IBitsFileUploaderFactory uploaderFactory, IBitsClientConfiguration configuration, IBitsHttpCommunication bitsHttpCommunication, IBitsLogger logger)
        {
            if (uploaderFactory == null)
                throw new ArgumentNullException(nameof(uploaderFactory));
            _uploaderFactory = uploaderFactory;

            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            _configuration = configuration;

            if (bitsHttpCommunication == null)
                throw new ArgumentNullException(nameof(bitsHttpCommunication));
            _bitsHttpCommunication = bitsHttpCommunication;

            if (logger == null)
                throw new ArgumentNullException(nameof(logger));
            _logger = logger;

            // A whitespace-only path also throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace( configuration.BaseBitsMonitoringDirectory))
                throw new ArgumentNullException(nameof(configuration.BaseBitsMonitoringDirectory));
            _baseBitsMonitoringDirectory = configuration.BaseBitsMonitoringDirectory;

            _readyBitsFolder = Path.Combine(_baseBitsMonitoringDirectory, "Ready");
            _completedBitsFolder = Path.Combine(_baseBitsMonitoringDirectory, "Completed");
            _erroredBitsFolder = Path.Combine(_baseBitsMonitoringDirectory, "Errored");
            _inProgressBitsFolder = Path.Combine(_baseBitsMonitoringDirectory, "InProgress");

            // CreateDirectory does nothing for an existing folder; Ready must exist before Start
            // builds its watcher.
            Directory.CreateDirectory(_baseBitsMonitoringDirectory);
            Directory.CreateDirectory(_readyBitsFolder);
            Directory.CreateDirectory(_completedBitsFolder);
            Directory.CreateDirectory(_erroredBitsFolder);
            Directory.CreateDirectory(_inProgressBitsFolder);
        }

        public void CleanupSuccessfulUploads()
        {
            // Deletes every file in Completed, including ones just moved there.
            var files = Directory.GetFiles(_completedBitsFolder);
            foreach (var file in files)
                File.Delete(file);
        }

        /// <summary>
        /// Uploads each file created in Ready from now on, and, in the background, the files left
        /// in InProgress by an earlier run and those already waiting in Ready.
        /// </summary>
        public void Start()
        {
            if (!_started)
            {
                _logger.WriteInfo($"Starting BITS client service at {DateTime.Now:F}. Using directory {_configuration.BaseBitsMonitoringDirectory}.");
                _readyWatcher = new FileSystemWatcher(_readyBitsFolder);
                _readyWatcher.Created += FileCreatedInMonitoredDirectory;
                _readyWatcher.EnableRaisingEvents = true;
                // The watcher is live before this scan, so the same Ready file can reach
                // UploadFile twice; UploadFile's existence checks let only the first proceed.
                // Resumes run before new files, on a pool thread, so Start returns at once.
                Task.Run(() => { CheckForInProgressFilesToResume(); CheckForPreExistingNewFiles(); });
                _started = true;
            }
        }

        public void Stop()
        {
            if (_started)
            {
                _logger.WriteInfo($"Stopping BITS client service at {DateTime.Now:F}.");
                // Disposing the watcher first stops new uploads; Stop does not wait for uploads
                // already running.
                _readyWatcher.Dispose();
                // The token cannot be reset, so a stopped service never uploads again in this
                // process: the next Create (a hosted agent started again) makes a new one.
                _cancellationTokenSource.Cancel();
                lock (_singletonLockObject)
                {
                    if (_singleton == this)
                        _singleton = null;
                }
            }
        }

        public void RetryErrors()
        {
            if (!_started)
                throw new InvalidOperationException("The BITS service isn't running.");
            // Parallel.ForEach blocks, so Ready is drained before any errored file is retried.
            CheckForPreExistingNewFiles();
            
            var errors = Directory.GetFiles(_erroredBitsFolder);
            Parallel.ForEach(errors, (f) => {
                var fileName = "unknown";
                try
                {
                    fileName = Path.GetFileName(f);
                    uint retryNumber = 0;
                    var dot = fileName.IndexOf('.');
                    // Files reach Errored as "<guid>.<name>", whose GUID prefix does not parse, so
                    // the first retry gives "1.<guid>.<name>" and the next gives
                    // "2.<guid>.<name>".
                    if (!uint.TryParse(fileName.Substring(0, dot), out retryNumber))
                    {
                        // With dot at -1 the whole name is kept and retryNumber stays 0, so "abc.x"
                        // becomes "1.abc.x" and "3.abc.x" becomes "4.abc.x".
                        dot = -1; // couldn't parse it so there must be a dot in the filename.
                    }
                    var resumeAttempt = string.Format("{0}.{1}", retryNumber+1, fileName.Substring(dot + 1));
                    var target = Path.Combine(_inProgressBitsFolder, resumeAttempt);
                    File.Move(f, target);
                    // FinishProcessingFile deleted the progress file on the move to Errored, so
                    // the retry opens a new session from byte 0; it runs inside this loop, so
                    // RetryErrors returns after all retries.
                    ResumeFile(target);
                }
                catch (Exception ex)
                {
                    _logger.WriteException($"Error attempting to resume errored transfer {fileName}.", ex);
                }
            });
        }

        private void CheckForPreExistingNewFiles()
        {
            var preExisting = Directory.GetFiles(_readyBitsFolder);
            Parallel.ForEach(preExisting, UploadFile);
        }

        private void CheckForInProgressFilesToResume()
        {
            // Progress files are skipped here; each is found again by ResumeFile from its upload's
            // name.
            var inProgress = Directory.GetFiles(_inProgressBitsFolder).Where(f => !f.EndsWith(ProgressFileExtension));
            Parallel.ForEach(inProgress, ResumeFile);
        }

        private void FileCreatedInMonitoredDirectory(object sender, FileSystemEventArgs e)
        {
            // The upload file is on a separate thread in order to not block the FileSystemWatcher.
            new Task(() => UploadFile(e.FullPath)).Start();
        }

        private void ResumeFile(string fileToResume)
        {
            var sessionId = Guid.Empty;
            try
            {
                var fileProgressPath = fileToResume + ProgressFileExtension;
                ulong resumeFrom = 0;
                // With no progress file, or one without exactly two lines, the upload starts at 0
                // with an empty id, so the uploader creates a session. WriteAllText's trailing
                // "\r\n" still reads back as two lines.
                if (File.Exists(fileProgressPath))
                {
                    var lines = File.ReadAllLines(fileProgressPath);
                    if (lines.Length == 2)
                    {
                        sessionId = Guid.Parse(lines[0]);
                        resumeFrom = ulong.Parse(lines[1]);
                    }
                }
                _logger.WriteVerbose(resumeFrom == 0
                    ? "Beginning upload of file " + fileToResume + "."
                    : $"Resuming upload of file {fileToResume}, session {sessionId} from position {resumeFrom}.");

                // A Guid.Parse or ulong.Parse failure above, or a throw from the factory or
                // UploadFile, lands in the catch below.
                var uploader = _uploaderFactory.Create(_configuration, _bitsHttpCommunication, fileToResume, _cancellationTokenSource.Token, sessionId, resumeFrom);
                uploader.FileFragmentUploaded += FileFragmentUploaded;
                uploader.UploadCancelled += UploadCancelled;
                uploader.UploadCompleted += UploadCompleted;
                uploader.UploadFile();
            }
            catch (Exception ex)
            {
                _logger.WriteInfo("Exception in ResumeFile, cancelling upload for now.");
                // Errors from outside the uploader's events get the same handling, so the file
                // still ends up in Errored.
                UploadCancelled(this, new UploadCancelledEventArgs { Error = ex, FilePath = fileToResume, SessionId = sessionId });
            }
        }

        private void UploadCompleted(object sender, UploadCompletedEventArgs e)
        {
            _logger.WriteInfo($"Successfully uploaded file {e.FilePath} as session {e.SessionId}.");
            FinishProcessingFile(e.FilePath, _completedBitsFolder);
        }

        private void UploadCancelled(object sender, UploadCancelledEventArgs e)
        {
            // Example: a transport failure arrives as an AggregateException wrapping an
            // HttpRequestException, which takes the "Unable" branch. A non-200 reply throws
            // HttpRequestException directly and takes the "Error uploading" branch.
            var errorMessage = e.Error.Message;
            if (e.Error.InnerException is HttpRequestException)
            {
                if (e.Error.InnerException.InnerException != null)
                {
                    errorMessage += " " + e.Error.InnerException.InnerException.Message + ".";
                }
                _logger.WriteInfo($"Unable to upload file {e.FilePath} as session {e.SessionId}: {errorMessage}");
            }
            else
            {
                _logger.WriteInfo($"Error uploading file {e.FilePath} as session {e.SessionId}: {errorMessage}");
            }
            FinishProcessingFile(e.FilePath, _erroredBitsFolder);
        }

        private void FileFragmentUploaded(object sender, FragmentProcessedEventArgs e)
        {
            var fileProgressPath = e.FilePath + ProgressFileExtension;
            // Overwritten, not appended, after every fragment; it sits beside the file in
            // InProgress.
            File.WriteAllText(fileProgressPath, $"{e.SessionId}\r\n{e.BytesSent}\r\n");
            _logger.WriteVerbose($"Sent {e.BytesSent} bytes of file {e.FilePath} as session {e.SessionId}.");
        }

        private void FinishProcessingFile(string filePath, string destinationFolder)
        {
            try
            {
                // If the move throws, the exception is only logged, and both the file and its
                // progress file stay where they are.
                File.Move(filePath, Path.Combine(destinationFolder, Path.GetFileName(filePath)));
                var fileProgressPath = filePath + ProgressFileExtension;
                if (File.Exists(fileProgressPath))
                    File.Delete(fileProgressPath);
            }
            catch (Exception ex)
            {
                _logger.WriteException("Exception in FinishProcessingFile", ex);
            }
        }

        private static object _singletonLockObject = new object();
        private static BitsService _singleton = null;

        private void UploadFile(string fileToProcess)
        {
            try
            {
                if (!File.Exists(fileToProcess))
                    return;

                // This GUID only makes the InProgress name unique; the BITS session id comes from
                // the server in CreateSession.
                var sessionId = Guid.NewGuid();
                var targetFileThatWasInProgress = Path.Combine(_inProgressBitsFolder, sessionId.ToString() + "." + Path.GetFileName(fileToProcess));

                // With the default of 300 seconds and the 100 ms sleep below, the file is probed
                // about 3000 times before giving up.
                var timeout = TimeSpan.FromSeconds(_configuration.SecondsToWaitForExclusiveFileAccess);
                var start = DateTime.Now;
                while (true)
                {
                    try
                    {
                        // An exclusive open fails while a writer still has the file open; the
                        // handle is closed right away, before the move.
                        using (File.Open(fileToProcess, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // Gone: another thread (the watcher or a scan of Ready) took it.
                        if (!File.Exists(fileToProcess))
                            return;
                        if ((DateTime.Now - start) > timeout)
                            throw;
                    }
                    Thread.Sleep(100);
                }
                // If another thread takes the file between the probe and this move, Move throws
                // and the outer catch logs it.
                File.Move(fileToProcess, targetFileThatWasInProgress);
                // There is no progress file yet for this new name, so the upload starts from byte
                // 0.
                ResumeFile(targetFileThatWasInProgress);
            }
            catch (Exception ex)
            {
                _logger.WriteException("Exception in UploadFile", ex);
            }
        }
    }
}

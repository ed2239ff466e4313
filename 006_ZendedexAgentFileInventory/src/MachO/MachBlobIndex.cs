/*
 * Blob type plus offset, counted from the code signature's file offset.
 */
namespace Zendedex.Agent.FileInventory.MachO
{
    internal sealed class MachBlobIndex
    {
        #region Properties

        public uint BlobType { get; set; }

        public uint BlobOffset { get; set; }

        #endregion Properties
    }
}

/*
 * One hash of a file, kept as Base64 text with its algorithm id and tied to its FileItem by
 * FileItemId.
 */
namespace Zendedex.Agent.Common.Database.FileHashCache
{
    public class FileHash
    {
        public int Id { get; set; }
        public string AlgorithmId { get; set; }
        public string HashBase64 { get; set; }

        public int FileItemId { get; set; }
        public FileItem FileItem { get; set; }
    }
}

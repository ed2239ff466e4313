namespace Zendedex.Agent.ApplicationControl.Database.Model
{
    /// <summary>
    /// File hashin type for storage in EF
    /// </summary>
    public abstract class AcFileHash
    {
        /// <summary>
        /// PK id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Hashing technqiue
        /// </summary>
        public string AlgorithmId { get; set; }
        /// <summary>
        /// Hash in base64 form
        /// </summary>
        public string HashBase64 { get; set; }

        /// <summary>
        /// Only derived per-parent hash types are created. Each derived type maps to its own table
        /// with its own foreign key.
        /// </summary>
        protected AcFileHash()
        {
        }
    }
}

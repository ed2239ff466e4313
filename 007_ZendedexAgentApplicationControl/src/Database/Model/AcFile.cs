namespace Zendedex.Agent.ApplicationControl.Database.Model
{
    /// <summary>
    /// A file belonging to a bundle, kept for the parent to process
    /// </summary>
    public class AcFile
    {
        /// <summary>
        /// Row id
        /// </summary>
        public int rowid { get; set; }

        /// <summary>
        /// Number of the bundle that this object belongs to
        /// </summary>
        public int Bundle { get; set; }
        
        /// <summary>
        /// File path to the file this event applies to
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Avoid to process the files twice
        /// </summary>
        public int Processed { get; set; }


        /// <summary>
        /// Default constructor.
        /// </summary>
        public AcFile() { }
        
        /// <summary>
        /// This constructor does not fill rowid.
        /// </summary>
        /// <param name="FilePath">FilePath</param>
        /// <param name="Bundle">Bundle</param>
        /// <param name="Processed">Processed</param>
        public AcFile(string FilePath, int Bundle ,int Processed)
        {
            // Pass Processed as 0 so that GetFilesToReport returns the file. A non-zero value
            // means it is never reported.
            this.FilePath = FilePath;
            this.Bundle = Bundle;
            this.Processed = Processed;
        }
    }
}

namespace Zendedex.Agent.ApplicationControl.Database.Model
{
    /// <summary>
    /// Persisted FileHash for a Justification.
    /// </summary>
    public class AcJustificationFileHash : AcFileHash
    {
        /// <summary>
        /// Parent AcJustification id
        /// </summary>
        public int AcJustificationId { get; set; }
        /// <summary>
        /// Reference back to the parent Justification.
        /// </summary>
        public virtual AcJustification AcJustificationItem { get; set; }
    }
}

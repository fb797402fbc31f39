namespace DersProgrami.Models
{
    /// <summary>
    /// Resmi yazıya çıktı verilecek belgenin çeşidi.
    /// </summary>
    public enum DocumentType
    {
        /// <summary>
        /// MinutesReport is 0, so an unset field reads as MinutesReport.
        /// </summary>
        MinutesReport,
        Petition,
        Decision
    }
}

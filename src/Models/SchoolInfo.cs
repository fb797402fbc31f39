namespace DersProgrami.Models
{
    /// <summary>
    /// Okul bilgileri; stored as okul.json and carried through data export and import.
    /// </summary>
    public class SchoolInfo
    {
    }
}

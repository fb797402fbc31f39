namespace DersProgrami.Models
{
    public class Teacher
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}

namespace DersProgrami.Models
{
    public class Student
    {
        public string Name { get; set; }
        public int Number { get; set; }
        public string ClassName { get; set; }
        public string Section { get; set; }
    }
}

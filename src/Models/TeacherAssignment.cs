/*
 * Pairs a class name with a lesson code, both mutable strings.
 */
namespace DersProgrami.Models
{
    public class TeacherAssignment
    {
        public string ClassName { get; set; }
        public string LessonCode { get; set; }
    }
}

/*
 * Shows a message box with counts of teachers, classes, lessons and students from the given
 * DataService, followed by the student count of each class.
 */
using System.Linq;
using System.Windows.Forms;
using DersProgrami.Plugins;
using DersProgrami.Services;

namespace OrnekEklenti
{
    /// <summary>Example plug-in: counts the school's records.</summary>
    public class VeriOzetiEklentisi : IPlugin
    {
        public string Name => "Veri Özeti";

        public string Description => "Öğretmen, sınıf, ders ve öğrenci sayılarını gösterir.";

        public void Execute(DataService dataService)
        {
            var students = dataService.Students;
            // One line per distinct ClassName, sorted by name and indented two spaces, e.g. "
            // 9-A: 28"; empty when there are no students.
            var perClass = string.Join("\n", students.GroupBy(s => s.ClassName).OrderBy(g => g.Key).Select(g => $"  {g.Key}: {g.Count()}"));
            MessageBox.Show(
                $"Öğretmen: {dataService.Teachers.Count}\nSınıf: {dataService.Classes.Count}\nDers: {dataService.Lessons.Count}\nÖğrenci: {students.Count}\n{perClass}",
                Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

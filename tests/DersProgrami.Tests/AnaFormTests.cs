/*
 * Tests AnaForm's plug-in loading, snapshot save and restore, the theme applied to a hosted
 * module, and the shortcut hint shown after the exam module has been opened repeatedly. Each test
 * gets a fresh instance whose constructor calls TestData.Reset, so data written by one test does
 * not reach the next. Private AnaForm methods are run by name through TestData.Call.
 */
using DersProgrami.Models;
using DersProgrami.Plugins;
using DersProgrami.Services;

namespace DersProgrami.Tests
{
    /// <summary>Found by the plug-in test in a copy of this assembly under plugins/.</summary>
    public class OgretmenEkleyenEklenti : IPlugin
    {
        public string Name => "Öğretmen Ekle";
        public string Description => "Deneme eklentisi";

        public void Execute(DataService dataService)
        {
            // Append yields a new sequence, which is copied to a list and assigned back, so the
            // change goes through the Teachers property.
            dataService.Teachers = dataService.Teachers.Append(new Teacher { FirstName = "Eklenti", LastName = "Öğretmeni" }).ToList();
        }
    }

    public class AnaFormTests
    {
        public AnaFormTests()
        {
            TestData.Reset();
        }

        [Fact]
        public void PluginsInThePluginsFolderAreFoundAndRun()
        {
            var folder = DataService.Instance.GetDataPath("plugins");
            Directory.CreateDirectory(folder);
            File.Copy(typeof(OgretmenEkleyenEklenti).Assembly.Location, Path.Combine(folder, "Eklenti.dll"));
            // This file has a .dll name but no assembly inside. Assert.Single below requires
            // LoadPlugins to skip it without failing and to find exactly one plug-in in the copied
            // test assembly.
            File.WriteAllText(Path.Combine(folder, "bozuk.dll"), "not an assembly");

            var plugin = Assert.Single(AnaForm.LoadPlugins(folder));
            Assert.Equal("Öğretmen Ekle", plugin.Name);
            plugin.Execute(DataService.Instance);
            // Reset left no teachers, so the plug-in's teacher is the only one.
            Assert.Equal("Eklenti", Assert.Single(DataService.Instance.Teachers).FirstName);
        }

        [Fact]
        public void RestoringASnapshotBringsTheDataBack()
        {
            var data = DataService.Instance;
            data.Students = new List<Student> { new() { Name = "Ece Arslan", Number = 101, ClassName = "9-A" } };
            data.Classes = new List<ClassRoom> { new() { Name = "9-A", GradeLevel = "9" } };
            using var anaForm = new AnaForm();
            var snapshot = anaForm.CreateSnapshot("Güz Dönemi");
            // The label's space becomes an underscore at the end of the snapshot's file name.
            Assert.EndsWith("_Güz_Dönemi.json", snapshot.FilePath);
            Assert.Contains(SnapshotService.ListSnapshots(null), s => s.FilePath == snapshot.FilePath);

            data.Students = new List<Student>();
            data.Classes = new List<ClassRoom> { new() { Name = "Yeni" } };
            // Both collections were changed after the snapshot, so the asserts below pass only if
            // restore brings back the student and the class with its grade level.
            anaForm.RestoreSnapshot(snapshot.FilePath);

            Assert.Equal("Ece Arslan", Assert.Single(data.Students).Name);
            Assert.Equal("9", Assert.Single(data.Classes).GradeLevel);
        }

        [Fact]
        public void ThemeGivesPanelsAndInputsTheirOwnColours()
        {
            using var anaForm = new AnaForm();
            var module = new Form();
            var textBox = new TextBox();
            module.Controls.Add(textBox);
            TestData.Call(anaForm, "ShowModule", (Func<Form>)(() => module));

            var host = module.Parent;
            Assert.Equal(Color.FromArgb(248, 251, 255).ToArgb(), host.BackColor.ToArgb());
            Assert.Equal(Color.FromArgb(228, 236, 246).ToArgb(), textBox.BackColor.ToArgb());
        }

        [Fact]
        public void OpeningSinavlarFiveTimesSuggestsItsShortcut()
        {
            using var anaForm = new AnaForm();
            for (var i = 0; i < 5; i++)
            {
                TestData.Call(anaForm, "OpenSinavlar");
            }

            var statusBar = anaForm.Controls.OfType<StatusStrip>().Single();
            // After five openings, the status bar's third item carries the F5 hint and its second
            // item holds the module's context help; each opening is also written to the metrics
            // file.
            Assert.Contains("F5", statusBar.Items[2].Text);
            Assert.Equal(UserExperienceService.Instance.GetContextHelp("sinav"), statusBar.Items[1].Text);
            Assert.Contains("Modül açılışı: Sınavlar", File.ReadAllText(PerformanceService.MetricsFilePath));
        }
    }
}

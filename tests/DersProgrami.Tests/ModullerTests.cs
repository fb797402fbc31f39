/*
 * Tests the duty, schedule and HTML export modules, driving the forms without showing them. Field
 * reads a private field by name and TestData.Call runs private methods, so the tests see the grids
 * and controls a user would. Week runs SimpleSchedulerService on the shared classes, lessons and
 * four teachers. The last test checks that closing a progress dialog cancels its work.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami.Tests
{
    public class ModullerTests
    {
        private static T Field<T>(object form, string name) =>
            (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);

        private static List<Teacher> Teachers(params string[] names) =>
            names.Select(n => new Teacher { FirstName = n.Split(' ')[0], LastName = n.Split(' ')[1] }).ToList();

        [Fact]
        public void NobetDagit_TwoPlacesOverTheWeek_RotatesTeachersAndSaves()
        {
            TestData.Reset();
            DataService.Instance.Teachers = Teachers("Ayşe Yılmaz", "Mehmet Kaya", "Zeynep Demir");
            var form = new NobetForm();
            Field<TextBox>(form, "txtPlaces").Text = "Bahçe\r\nKoridor";

            TestData.Call(form, "DistributeDuties");

            var duties = DataService.Instance.Duties;
            // Five weekdays times two places gives ten duties, in day order, with the places
            // alternating within each day.
            Assert.Equal(10, duties.Count);
            var names = new[] { "Ayşe Yılmaz", "Mehmet Kaya", "Zeynep Demir" };
            for (int i = 0; i < 10; i++)
            {
                Assert.Equal((DayOfWeek)(i / 2 + 1), duties[i].Day);
                Assert.Equal(i % 2 == 0 ? "Bahçe" : "Koridor", duties[i].DutyLocation);
                // Teachers rotate across the whole week rather than per day: duty i goes to
                // teacher i mod 3. So duty 3, Tuesday's Koridor, falls to the first teacher again.
                Assert.Equal(names[i % 3], duties[i].TeacherName);
            }

            var grid = Field<DataGridView>(form, "grid");
            // Grid row 3 is that same duty, with the day shown by its Turkish name.
            Assert.Equal(new object[] { "Salı", "Koridor", "Ayşe Yılmaz" }, grid.Rows[3].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
        }

        [Fact]
        public void SecilenlereUygula_SavesOnlyTheSelectedRows()
        {
            TestData.Reset();
            DataService.Instance.Teachers = Teachers("Ayşe Yılmaz", "Mehmet Kaya");
            var form = new NobetForm();
            Field<TextBox>(form, "txtPlaces").Text = "Bahçe";
            TestData.Call(form, "DistributeDuties");
            var grid = Field<DataGridView>(form, "grid");

            // After a sort the grid order differs from the duties order; the edit must still reach Mehmet's duties.
            grid.Sort(grid.Columns["Öğretmen"], System.ComponentModel.ListSortDirection.Descending);
            grid.ClearSelection();
            // With one place and two teachers the five duties alternate, so the second teacher's
            // two rows are the ones selected.
            foreach (var row in grid.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells["Öğretmen"].Value == "Mehmet Kaya"))
            {
                row.Selected = true;
            }

            // SaveBulkEdit returns the number of changed duties, here both selected rows.
            Assert.Equal(2, TestData.Call(form, "SaveBulkEdit", "Öğretmen", "Ali Çelik"));

            var reopened = Field<DataGridView>(new NobetForm(), "grid");
            // A new form reads the saved duties: positions 1 and 3 carry the new name and the
            // others are untouched, even though the selection was made on sorted rows.
            Assert.Equal(new[] { "Ayşe Yılmaz", "Ali Çelik", "Ayşe Yılmaz", "Ali Çelik", "Ayşe Yılmaz" },
                reopened.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Öğretmen"].Value));
        }

        // Sample-like data: "Kulüp" has no lesson list; a class name and a room carry markup. The four lessons
        // of "10-A & B" rotate through the week, so its Kimya hours differ from day to day.
        private static readonly List<ClassRoom> Classes = new()
        {
            new() { Name = "9-A", Lessons = new() { "Matematik", "Fizik" } },
            new() { Name = "10-A & B", Lessons = new() { "Edebiyat", "Kimya", "Fizik", "Biyoloji" } },
            new() { Name = "Kulüp" }
        };

        /// <summary>
        /// Kimya has two assigned teachers and a room written with angle brackets, which the HTML
        /// test expects to be escaped.
        /// </summary>
        private static readonly List<Lesson> Lessons = new()
        {
            new() { Name = "Matematik", AssignedTeachers = new() { "Ayşe Yılmaz" }, Room = "Z-01" },
            new() { Name = "Fizik", AssignedTeachers = new() { "Mehmet Kaya" }, Room = "Lab-1" },
            new() { Name = "Kimya", AssignedTeachers = new() { "Ali Çelik", "Ayşe Yılmaz" }, Room = "<Lab-2>" },
            new() { Name = "Edebiyat", AssignedTeachers = new() { "Zeynep Demir" }, Room = "Z-02" },
            new() { Name = "Biyoloji", AssignedTeachers = new() { "Zeynep Demir" }, Room = "Lab-3" }
        };

        private static Dictionary<string, Dictionary<DayOfWeek, List<string>>> Week() =>
            new SimpleSchedulerService().GenerateWeeklySchedule(Classes, Lessons, Teachers("Ayşe Yılmaz", "Mehmet Kaya", "Zeynep Demir", "Ali Çelik"));

        [Fact]
        public void ProgramOlustur_ClassWithoutLessonList_GetsEmptyWeekAndOthersAreFilled()
        {
            var week = Week();

            Assert.Equal(new[] { "9-A", "10-A & B", "Kulüp" }, week.Keys);
            // The class without a lesson list still gets an entry for each weekday from Monday to
            // Friday, each with an empty list.
            Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday }, week["Kulüp"].Keys.ToArray());
            Assert.All(week["Kulüp"].Values, Assert.Empty);

            var form = new DersDagitimForm();
            TestData.Call(form, "ShowSchedule", week, Lessons);
            var grid = Field<DataGridView>(form, "grid");
            // The first class is shown on opening: six hour rows, each holding the hour number and
            // one lesson per weekday. In 9-A the second hour is Fizik all week.
            Assert.Equal(6, grid.Rows.Count);
            Assert.Equal(new object[] { 2, "Fizik", "Fizik", "Fizik", "Fizik", "Fizik" }, grid.Rows[1].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
            // Column 0 holds the hour, so column 5 is the fifth weekday.
            Assert.Equal("Cuma", grid.Columns[5].HeaderText);

            Field<ComboBox>(form, "cmbClass").SelectedItem = "Kulüp";
            // Choosing the class with no lessons empties the grid, and the info label says so.
            Assert.Equal(0, grid.Rows.Count);
            Assert.Contains("ders yok", Field<Label>(form, "lblInfo").Text);
        }

        [Fact]
        public void OgretmenProgramiHtml_HoldsHerLessonsInTheirCellsEscaped()
        {
            TestData.Reset();
            // BuildTeacherCells is static and private, so it is called on the type with the
            // generated week, the lessons and a teacher's name.
            var cells = (List<ScheduleExportCell>)TestData.Call(typeof(DersDagitimForm), "BuildTeacherCells", Week(), Lessons, "Ayşe Yılmaz");
            var path = Path.Combine(TestData.Folder, "reports", "ayse.html");

            HtmlExportService.ExportTeacherWeeklySchedule("Ayşe Yılmaz", cells, 6, null, path);

            // Only rows with td cells are kept, which drops the header; each row becomes the list
            // of its cell contents.
            var rows = Regex.Matches(File.ReadAllText(path), "<tr>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
                .Where(m => m.Value.Contains("<td"))
                .Select(m => Regex.Matches(m.Value, "<td[^>]*>(.*?)</td>").Cast<Match>().Select(c => c.Groups[1].Value).ToList())
                .ToList();
            // Matematik takes the even hours of 9-A every day; Kimya of "10-A & B" these hours (from 0) per weekday.
            var kimya = new[] { new[] { 1, 5 }, new[] { 3 }, new[] { 1, 5 }, new[] { 3 }, new[] { 1, 5 } };
            Assert.Equal(6, rows.Count);
            for (int h = 0; h < 6; h++)
            {
                // Even hours hold the 9-A lesson every day. Odd hours hold the escaped Kimya cell
                // on days whose array lists that hour, and a dash otherwise; hour 3 on Tuesday is
                // listed, so it shows Kimya.
                var expected = kimya.Select(hours => h % 2 == 0 ? "9-A Matematik<span class=\"room\">Mekan: Z-01</span>"
                    : hours.Contains(h) ? "10-A &amp; B Kimya<span class=\"room\">Mekan: &lt;Lab-2&gt;</span>" : "-");
                Assert.Equal(new[] { (h + 1).ToString() }.Concat(expected), rows[h]);
            }

            // A bare file name is written to the current folder.
            var previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetDirectoryName(path);
            try
            {
                HtmlExportService.ExportTeacherWeeklySchedule("Ayşe Yılmaz", cells, 6, null, "ayse-kisa.html");
            }
            finally
            {
                Environment.CurrentDirectory = previous;
            }

            // The bare file name must produce a file identical to the one written through the full
            // path.
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(Path.Combine(TestData.Folder, "reports", "ayse-kisa.html")));
        }

        [Fact]
        public void ProgressDialogClosedByItsCloseBox_CancelsAndWaitsForTheWork()
        {
            var finished = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            // Every 50 ms the timer closes the form with the dialog's title. It runs on the UI
            // thread, so it fires only while messages are pumped during the call.
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Deneme İşlemi")?.Close();
            timer.Start();

            var completed = UserExperienceService.Instance.RunWithCancellableProgress(null, "Deneme İşlemi", token =>
            {
                // The work waits up to 5 seconds on the token's handle, which is signalled once
                // cancellation is requested, and then marks itself finished.
                token.WaitHandle.WaitOne(5000);
                finished = true;
            });
            timer.Stop();

            // False means the run was cancelled, and finished being true shows the call returned
            // only after the work had ended.
            Assert.False(completed);
            Assert.True(finished);
        }
    }
}

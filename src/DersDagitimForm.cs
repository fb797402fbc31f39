/*
 * Builds a Monday–Friday timetable for every class with SimpleSchedulerService, shows one class at
 * a time in a grid and exports a chosen teacher's slots to an HTML file. GenerateSchedule runs the
 * scheduler under a cancellable progress dialog and hands the result to ShowSchedule, which stores
 * it and fills the class list; selecting a class redraws the grid through ShowClass. The stored
 * schedule maps class name to weekday to an hour-ordered list of lesson names, and
 * ExportTeacherSchedule matches those names back to Lesson records to find the teacher's slots and
 * rooms.
 */
using System.Globalization;
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami
{
    public class DersDagitimForm : Form
    {
        /// <summary>
        /// Weekdays and DayNames share their order, so DayNames[i] and grid column i + 1 both
        /// belong to Weekdays[i]; Saturday and Sunday never appear.
        /// </summary>
        private static readonly DayOfWeek[] Weekdays = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
        /// <summary>
        /// Day names come from the tr-TR culture, e.g. DayOfWeek.Monday gives "Pazartesi", and
        /// serve as grid column names and HTML headers.
        /// </summary>
        private static readonly List<string> DayNames = Weekdays.Select(d => new CultureInfo("tr-TR").DateTimeFormat.GetDayName(d)).ToList();
        private readonly DataService dataService = DataService.Instance;
        private readonly ComboBox cmbClass;
        private readonly ComboBox cmbTeacher;
        private readonly Label lblInfo;
        private readonly DataGridView grid;
        /// <summary>
        /// Null until a schedule has been generated; class name to weekday to lesson names in hour
        /// order.
        /// </summary>
        private Dictionary<string, Dictionary<DayOfWeek, List<string>>>? schedule;
        /// <summary>
        /// The lesson list the shown schedule was built from, used on export to look up teachers
        /// and rooms.
        /// </summary>
        private List<Lesson> lessons = new();

        public DersDagitimForm()
        {
            Text = "Ders Dağıtımı";
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;

            var top = new Panel { Dock = DockStyle.Top, Height = 120 };
            var btnGenerate = new Button { Text = "Programı Oluştur", Left = 20, Top = 12, Width = 180, Height = 32 };
            btnGenerate.Click += (_, _) => GenerateSchedule();
            cmbClass = new ComboBox { Left = 270, Top = 17, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbClass.SelectedIndexChanged += (_, _) => ShowClass();
            cmbTeacher = new ComboBox { Left = 540, Top = 17, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            // Teacher names are read once, as "FirstName LastName"; this exact string is what the
            // export matches against each lesson's AssignedTeachers.
            cmbTeacher.Items.AddRange(dataService.Teachers.Select(t => (object)(t.FirstName + " " + t.LastName)).ToArray());
            if (cmbTeacher.Items.Count > 0) cmbTeacher.SelectedIndex = 0;
            var btnExport = new Button { Text = "Öğretmen Programını HTML'e Aktar", Left = 730, Top = 12, Width = 260, Height = 32 };
            btnExport.Click += (_, _) => ExportTeacherSchedule();
            lblInfo = new Label { Left = 20, Top = 60, Width = 970, Height = 50, Text = "Haftalık programı görmek için \"Programı Oluştur\"a basın." };

            top.Controls.AddRange(new Control[]
            {
                btnGenerate, new Label { Text = "Sınıf:", Left = 220, Top = 20, Width = 50 }, cmbClass,
                new Label { Text = "Öğretmen:", Left = 460, Top = 20, Width = 80 }, cmbTeacher, btnExport, lblInfo
            });

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // The first column holds the hour number, followed by one column per weekday in
            // DayNames order.
            grid.Columns.Add("Saat", "Saat");
            foreach (var day in DayNames)
            {
                grid.Columns.Add(day, day);
            }

            // The grid is added before the top panel so the panel docks to the top first and the
            // grid fills the rest.
            Controls.Add(grid);
            Controls.Add(top);
        }

        // Dialogs need the window that hosts this module.
        private Form Host => TopLevelControl as Form ?? this;

        private void GenerateSchedule()
        {
            var classes = dataService.Classes;
            var allLessons = dataService.Lessons;
            var teachers = dataService.Teachers;
            Dictionary<string, Dictionary<DayOfWeek, List<string>>>? result = null;
            // The lambda stores the scheduler's result in the local; completed is false when the
            // user cancels.
            var completed = UserExperienceService.Instance.RunWithCancellableProgress(Host, "Ders Programı Oluşturuluyor",
                _ => result = new SimpleSchedulerService().GenerateWeeklySchedule(classes, allLessons, teachers));
            // A cancelled run and a missing result are both reported as cancelled.
            if (!completed || result == null)
            {
                MessageBox.Show("Program oluşturma iptal edildi.", "Ders Dağıtımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An empty dictionary is reported as no classes; returning here also keeps
            // ShowSchedule from selecting index 0 in an empty list.
            if (result.Count == 0)
            {
                MessageBox.Show("Kayıtlı sınıf yok. Program oluşturmak için önce sınıf ekleyin.", "Ders Dağıtımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            ShowSchedule(result, allLessons);
        }

        private void ShowSchedule(Dictionary<string, Dictionary<DayOfWeek, List<string>>> result, List<Lesson> resultLessons)
        {
            schedule = result;
            lessons = resultLessons;
            cmbClass.Items.Clear();
            cmbClass.Items.AddRange(result.Keys.Cast<object>().ToArray());
            // Items.Clear resets the selection, so setting index 0 always raises
            // SelectedIndexChanged and draws the first class through ShowClass.
            cmbClass.SelectedIndex = 0;
        }

        private void ShowClass()
        {
            // Rows are cleared first so the grid is left empty when there is no schedule or no
            // selection.
            grid.Rows.Clear();
            if (schedule == null || cmbClass.SelectedItem is not string name)
            {
                return;
            }

            var week = schedule[name];
            // The row count is the longest day's lesson count, 0 for a class with no days; e.g.
            // Monday with 7 lessons and Friday with 5 give 7 rows, the last two Friday cells
            // blank.
            var hours = week.Values.Select(l => l.Count).DefaultIfEmpty().Max();
            for (int h = 0; h < hours; h++)
            {
                // Each row is the 1-based hour followed by the lesson at index h of each weekday,
                // or an empty cell when that day is missing or shorter.
                grid.Rows.Add(new object[] { h + 1 }.Concat(Weekdays.Select(d => week.TryGetValue(d, out var l) && h < l.Count ? l[h] : "")).ToArray());
            }

            lblInfo.Text = hours == 0
                ? $"{name}: bu sınıfa atanmış ders yok, haftalık program boş."
                : $"{name}: günde {hours} ders saati, Pazartesi–Cuma.";
        }

        private void ExportTeacherSchedule()
        {
            if (schedule == null)
            {
                MessageBox.Show("Önce \"Programı Oluştur\" ile haftalık programı oluşturun.", "Ders Dağıtımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The teacher list is empty only when no teachers existed when this module was built.
            if (cmbTeacher.SelectedItem is not string teacher)
            {
                MessageBox.Show("Kayıtlı öğretmen yok. Önce öğretmen ekleyin.", "Ders Dağıtımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new SaveFileDialog { Filter = "HTML dosyası (*.html)|*.html", FileName = teacher + " - Haftalık Program.html" };
            if (dialog.ShowDialog(Host) != DialogResult.OK)
            {
                return;
            }

            // The HTML gets as many hour rows as the longest day of any class, so the table height
            // is the same whichever teacher is exported.
            var hours = schedule.Values.SelectMany(w => w.Values).Select(l => l.Count).DefaultIfEmpty().Max();
            HtmlExportService.ExportTeacherWeeklySchedule(teacher, BuildTeacherCells(schedule, lessons, teacher), hours, DayNames, dialog.FileName);
            MessageBox.Show(teacher + " için haftalık program aktarıldı:\n" + dialog.FileName, "Ders Dağıtımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The slots of the generated week whose lesson lists the teacher among its AssignedTeachers:
        /// day columns from 1 (Monday), hours from 0, value "class lesson", room from Lesson.Room.
        /// </summary>
        private static List<ScheduleExportCell> BuildTeacherCells(Dictionary<string, Dictionary<DayOfWeek, List<string>>> week, List<Lesson> allLessons, string teacher)
        {
            var cells = new List<ScheduleExportCell>();
            foreach (var cls in week)
            {
                foreach (var day in cls.Value)
                {
                    for (int h = 0; h < day.Value.Count; h++)
                    {
                        // Lessons are found by name only, so with duplicate names the first Lesson
                        // record decides the teachers and the room.
                        var lesson = allLessons.FirstOrDefault(l => l.Name == day.Value[h]);
                        // Slots whose name matches no lesson, or whose lesson has no
                        // AssignedTeachers, are skipped.
                        if (lesson?.AssignedTeachers?.Contains(teacher) == true)
                        {
                            // DayColumn is the DayOfWeek number, e.g. a Wednesday slot gives 3.
                            cells.Add(new ScheduleExportCell { DayColumn = (int)day.Key, HourIndex = h, Value = cls.Key + " " + lesson.Name, RoomName = lesson.Room });
                        }
                    }
                }
            }

            return cells;
        }
    }
}

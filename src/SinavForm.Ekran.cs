using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami
{
    public partial class SinavForm
    {
        private const string ExamRoomsFileName = "sinav_mekanlari.json";
        private const string PlacementsFileName = "sinav_yerlesimleri.json";
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private readonly DataService dataService = DataService.Instance;
        private readonly List<Student> students;
        private readonly List<ExamRoomCapacity> examRoomCapacities;
        private readonly Dictionary<string, List<ExamSeatPlan>> savedPlacements;
        private List<ExamSeatPlan> ExamPlans = new();
        private List<ExamSeatPlan> lastPlacementPlans = new();
        private string lastPlacementKey = string.Empty;
        private readonly List<string> selectedGradeLevels = new() { "9", "10", "11", "12" };
        private KelebekTuru seciliKelebekTuru = KelebekTuru.Standart;

        private readonly DateTimePicker dtpSinavTarihi;
        private readonly ComboBox cmbSinavBasaSaat;
        private readonly NumericUpDown numSinavSuresi;
        private readonly ListBox lstLessons;
        private readonly ListView lstExams;
        private readonly DataGridView dgvDetails;

        public SinavForm()
        {
            Text = "Sınavlar";
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;

            students = dataService.Students;
            examRoomCapacities = ReadDataFile<List<ExamRoomCapacity>>(ExamRoomsFileName);
            savedPlacements = ReadDataFile<Dictionary<string, List<ExamSeatPlan>>>(PlacementsFileName);

            // Two rows that place each control after the previous one, so captions keep their whole text at any font size.
            Label Caption(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(12, 6, 3, 0) };
            var topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            var secondRow = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
            dtpSinavTarihi = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short };
            cmbSinavBasaSaat = new ComboBox { Width = 150 };
            cmbSinavBasaSaat.Items.AddRange(new object[] { "09:00", "09:00, 10:30", "09:00, 10:30, 13:30" });
            cmbSinavBasaSaat.Text = "09:00, 10:30";
            numSinavSuresi = new NumericUpDown { Width = 60, Minimum = 10, Maximum = 300, Value = 40 };
            var cmbKelebek = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            // Same order as KelebekTuru.
            cmbKelebek.Items.AddRange(new object[] { "Standart", "Gelişmiş", "Karma", "Şubelere Göre" });
            cmbKelebek.SelectedIndex = 0;
            cmbKelebek.SelectedIndexChanged += (s, e) => seciliKelebekTuru = (KelebekTuru)cmbKelebek.SelectedIndex;
            topPanel.Controls.AddRange(new Control[]
            {
                Caption("Sınav Tarihi:"), dtpSinavTarihi, Caption("Başlama Saatleri:"), cmbSinavBasaSaat,
                Caption("Süre (dk):"), numSinavSuresi, Caption("Kelebek Türü:"), cmbKelebek
            });
            secondRow.Controls.Add(Caption("Sınıf Düzeyleri:"));
            foreach (var grade in selectedGradeLevels.ToList())
            {
                var chkGrade = new CheckBox { Text = grade, AutoSize = true, Checked = true };
                chkGrade.CheckedChanged += (s, e) =>
                {
                    selectedGradeLevels.Remove(grade);
                    if (chkGrade.Checked)
                    {
                        selectedGradeLevels.Add(grade);
                    }
                };
                secondRow.Controls.Add(chkGrade);
            }

            var btnPlacement = new Button { Text = "Ders Yerleştirme", Width = 150, Height = 28, Margin = new Padding(20, 3, 3, 3) };
            btnPlacement.Click += (s, e) => ListLessonPlacementWindow();
            var btnRooms = new Button { Text = "Mekan Yönetimi", Width = 130, Height = 28 };
            btnRooms.Click += (s, e) => ManageExamRoomsWindow();
            secondRow.Controls.Add(btnPlacement);
            secondRow.Controls.Add(btnRooms);

            // Lesson catalog: one "Ders|Sınıf|Süre" line per lesson and grade level.
            var lessonPanel = new Panel { Dock = DockStyle.Left, Width = 260, Padding = new Padding(8, 0, 8, 8) };
            lstLessons = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            foreach (var lesson in dataService.Lessons.Where(l => l != null && !string.IsNullOrWhiteSpace(l.Name)))
            {
                var grades = lesson.GradeLevels?.Count > 0 ? lesson.GradeLevels : new List<string> { lesson.GradeLevel };
                foreach (var grade in grades.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim()).Distinct())
                {
                    lstLessons.Items.Add($"{lesson.Name.Trim()}|{grade}|{lesson.DefaultDurationMinutes}");
                }
            }

            lessonPanel.Controls.Add(lstLessons);
            if (dataService.AppSettings.EnableQuickListFilter)
            {
                var txtFilter = UiProductivityService.AttachListFilter(lessonPanel, lstLessons, lstLessons.Font);
                var favoriteRow = new Panel { Dock = DockStyle.Top, Height = 28 };
                var cmbFavorites = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
                var btnSaveFavorite = new Button { Dock = DockStyle.Right, Width = 120, Text = "Favori Kaydet" };
                var favorites = new Dictionary<string, string>();
                void LoadFavorites()
                {
                    favorites = UserExperienceService.Instance.GetFavoriteFilters("sinav");
                    cmbFavorites.Items.Clear();
                    cmbFavorites.Items.AddRange(favorites.Keys.OrderBy(k => k).ToArray());
                }

                cmbFavorites.SelectedIndexChanged += (s, e) =>
                {
                    if (cmbFavorites.SelectedItem is string name && favorites.TryGetValue(name, out var payload))
                    {
                        txtFilter.Text = payload;
                    }
                };
                btnSaveFavorite.Click += (s, e) =>
                {
                    var text = txtFilter.Text.Trim();
                    if (text.Length > 0)
                    {
                        UserExperienceService.Instance.SaveFavoriteFilter("sinav", text, text);
                        LoadFavorites();
                    }
                };
                LoadFavorites();
                favoriteRow.Controls.Add(cmbFavorites);
                favoriteRow.Controls.Add(btnSaveFavorite);
                lessonPanel.Controls.Add(favoriteRow);
                // Dock order, top to bottom: caption, filter, favourites, list.
                favoriteRow.SendToBack();
                txtFilter.SendToBack();
            }

            var lblLessons = new Label { Text = "Ders Kataloğu (Ders|Sınıf|Süre)", Dock = DockStyle.Top, Height = 22 };
            lessonPanel.Controls.Add(lblLessons);
            lblLessons.SendToBack();
            lstLessons.BringToFront();

            var grpCalendar = new GroupBox { Text = "Sınav Takvimi", Dock = DockStyle.Top, Height = 200 };
            lstExams = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lstExams.Columns.Add("Yerleşim", 420);
            lstExams.Columns.Add("Öğrenci", 80);
            lstExams.Columns.Add("Mekan", 80);
            lstExams.SelectedIndexChanged += (s, e) =>
            {
                if (lstExams.SelectedItems.Count > 0)
                {
                    LoadExamDetails(lstExams.SelectedItems[0].Text);
                }
            };
            grpCalendar.Controls.Add(lstExams);

            var grpDetails = new GroupBox { Text = "Yerleşim Detayı", Dock = DockStyle.Fill };
            dgvDetails = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            foreach (var header in new[] { "Oturum", "Mekan", "Sıra", "Satır", "Sütun", "Öğrenci No", "Öğrenci", "Sınıf" })
            {
                dgvDetails.Columns.Add(header, header);
            }

            dgvDetails.Columns[0].FillWeight = 400;

            PerformanceService.ApplyGridPerformanceDefaults(dgvDetails);
            grpDetails.Controls.Add(dgvDetails);

            Controls.Add(grpDetails);
            Controls.Add(grpCalendar);
            Controls.Add(lessonPanel);
            Controls.Add(secondRow);
            Controls.Add(topPanel);

            RefreshExamCalendar();
        }

        public List<string> GetSelectedGradeLevels()
        {
            return selectedGradeLevels.OrderBy(g => int.TryParse(g, out var n) ? n : int.MaxValue).ToList();
        }

        /// <summary>"09:00, 10:30" → 09:00 and 10:30; without a valid time, 09:00.</summary>
        private static List<TimeSpan> GetExamStartTimeOptions(string text)
        {
            var times = new List<TimeSpan>();
            foreach (var part in (text ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (TimeSpan.TryParseExact(part.Trim(), new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out var time) && !times.Contains(time))
                {
                    times.Add(time);
                }
            }

            return times.Count > 0 ? times.OrderBy(t => t).ToList() : new List<TimeSpan> { new TimeSpan(9, 0, 0) };
        }

        /// <summary>"10-B" → "10"; a name without leading digits gives "".</summary>
        private static string ExtractGradeLevelFromRoomName(string roomName)
        {
            return MultiLevelExamPlanner.GradeOf(roomName);
        }

        /// <summary>"9-A - 4 (9)" → "9-A": removes the " - capacity (grade)" of a room list item.</summary>
        private static string StripCapacitySuffix(string item)
        {
            var match = Regex.Match(item ?? string.Empty, @"^(.*) - \d+( \(.*\))?$");
            return (match.Success ? match.Groups[1].Value : item ?? string.Empty).Trim();
        }

        private static HashSet<string> GetCheckedPlacementRoomNames(CheckedListBox clbRooms)
        {
            return clbRooms.CheckedItems.Cast<object>().Select(i => StripCapacitySuffix(i.ToString()))
                .Where(n => n.Length > 0).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>As the other overload, but counting the check that ItemCheck is about to apply.</summary>
        private static HashSet<string> GetCheckedPlacementRoomNames(CheckedListBox clbRooms, ItemCheckEventArgs e)
        {
            return Enumerable.Range(0, clbRooms.Items.Count)
                .Where(i => i == e.Index ? e.NewValue == CheckState.Checked : clbRooms.GetItemChecked(i))
                .Select(i => StripCapacitySuffix(clbRooms.Items[i].ToString()))
                .Where(n => n.Length > 0).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Catalog lessons (Section = grade) of the room's grade among the chosen grades; a room of
        /// grade "Hepsi" (or none) takes every chosen grade. The exam name does not narrow the list.
        /// </summary>
        private static List<Lesson> GetPlacementRecommendationsForSlot(List<Lesson> catalog, string? examName, List<string> gradeLevels, string roomGradeLevel)
        {
            var room = (roomGradeLevel ?? string.Empty).Trim();
            var anyGrade = room.Length == 0 || room.Equals("Hepsi", StringComparison.CurrentCultureIgnoreCase);
            return catalog
                .Where(l => gradeLevels.Contains(l.Section) && (anyGrade || l.Section == room))
                .GroupBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Greys the cells of rooms that are not checked or are excluded as class rooms, and marks
        /// a lesson repeated in one room on one day (a day holds one slot per start time).
        /// </summary>
        private void ValidateAndHighlightPlacementConflicts(CheckedListBox clbRooms, List<ExamRoomCapacity> rooms, List<Lesson> catalog, DataGridView grid,
            Dictionary<(string RoomName, int SlotIndex), ComboBox> cells, HashSet<string> checkedRoomNames, bool excludeClassrooms, List<TimeSpan> startTimes, DateTime examDate)
        {
            var classRoomNames = excludeClassrooms
                ? (dataService.Classes ?? new List<ClassRoom>()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name)).Select(c => c.Name.Trim()).ToHashSet(StringComparer.CurrentCultureIgnoreCase)
                : new HashSet<string>();
            var slotsPerDay = Math.Max(1, startTimes.Count);
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var ((roomName, slotIndex), cmb) in cells.OrderBy(c => c.Key.SlotIndex))
            {
                // The first call keeps each cell's own colour (yellow: nothing recommended).
                cmb.Tag ??= cmb.BackColor;
                var lesson = cmb.SelectedItem?.ToString();
                var color = (Color)cmb.Tag;
                if (!checkedRoomNames.Contains(roomName) || classRoomNames.Contains(roomName))
                {
                    color = Color.Gainsboro;
                }
                else if (!string.IsNullOrEmpty(lesson) && lesson != "X" && !seen.Add($"{roomName}|{slotIndex / slotsPerDay}|{lesson}"))
                {
                    color = Color.FromArgb(255, 190, 190);
                }

                if (cmb.BackColor != color)
                {
                    cmb.BackColor = color;
                }
            }
        }

        private void SynchronizeExamRoomCapacitiesWithClasses()
        {
            foreach (var classRoom in dataService.Classes.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name) && c.StudentCount > 0))
            {
                var name = classRoom.Name.Trim();
                var room = examRoomCapacities.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (room == null)
                {
                    room = new ExamRoomCapacity { Name = name, GradeLevel = classRoom.GradeLevel ?? ExtractGradeLevelFromRoomName(name) };
                    examRoomCapacities.Add(room);
                }

                room.Capacity = classRoom.StudentCount;
            }
        }

        private void SaveExamRoomsToFile() => SaveExamRoomCapacities(false);

        private void SaveExamRoomCapacities(bool backupBeforeOverwrite)
        {
            dataService.WriteFileAtomic(dataService.GetDataPath(ExamRoomsFileName), JsonSerializer.Serialize(examRoomCapacities, JsonOptions), backupBeforeOverwrite);
        }

        private void SavePlacementsToFile()
        {
            dataService.WriteFileAtomic(dataService.GetDataPath(PlacementsFileName), JsonSerializer.Serialize(savedPlacements, JsonOptions), false);
            LoggingService.Info("Sınav yerleşimleri kaydedildi: {Count}", savedPlacements.Count);
        }

        private static T ReadDataFile<T>(string fileName) where T : new()
        {
            try
            {
                var path = DataService.Instance.GetDataPath(fileName);
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) ?? new T();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                LoggingService.Info("{File} okunamadı: {Error}", fileName, ex.Message);
            }

            return new T();
        }

        private void RefreshExamCalendar()
        {
            lstExams.BeginUpdate();
            lstExams.Items.Clear();
            foreach (var placement in savedPlacements.OrderBy(p => p.Key))
            {
                var item = new ListViewItem(placement.Key)
                {
                    Tag = new Dictionary<string, string>
                    {
                        ["Key"] = placement.Key,
                        ["DurationMinutes"] = ((int)numSinavSuresi.Value).ToString(CultureInfo.InvariantCulture)
                    }
                };
                item.SubItems.Add(placement.Value.Count.ToString());
                item.SubItems.Add(placement.Value.Select(p => p.ClassRoom).Distinct().Count().ToString());
                lstExams.Items.Add(item);
            }

            lstExams.EndUpdate();
        }

        private void SelectCalendarExam(string key)
        {
            foreach (ListViewItem item in lstExams.Items)
            {
                item.Selected = item.Text == key;
                if (item.Selected)
                {
                    item.EnsureVisible();
                }
            }
        }

        private void LoadExamDetails(string key)
        {
            dgvDetails.Rows.Clear();
            if (key == null || !savedPlacements.TryGetValue(key, out var plans))
            {
                return;
            }

            foreach (var p in plans)
            {
                dgvDetails.Rows.Add(p.ExamName, p.ClassRoom, p.SeatNumber, p.RowNumber, p.ColumnNumber, p.StudentNumber, p.StudentName, p.OriginalClass);
            }

            UserExperienceService.Instance.AddRecentRecord("sinav", key, key);
        }

        private static string GeneratePlacementStats(List<ExamSeatPlan> plans)
        {
            var text = new StringBuilder();
            text.AppendLine($"Yerleştirilen öğrenci: {plans.Count}");
            // The planner ends each exam name with "Oturum N".
            text.AppendLine($"Kullanılan oturum: {plans.Select(p => p.ExamName ?? string.Empty).Select(n => n.Substring(Math.Max(0, n.LastIndexOf("Oturum", StringComparison.Ordinal)))).Distinct().Count()}");
            text.AppendLine("Mekanlara göre:");
            foreach (var room in plans.GroupBy(p => p.ClassRoom).OrderBy(g => g.Key))
            {
                text.AppendLine($"  {room.Key}: {room.Count()}");
            }

            text.AppendLine("Sınıflara göre:");
            foreach (var classGroup in plans.GroupBy(p => p.OriginalClass).OrderBy(g => g.Key))
            {
                text.AppendLine($"  {classGroup.Key}: {classGroup.Count()}");
            }

            return text.ToString().TrimEnd();
        }
    }
}

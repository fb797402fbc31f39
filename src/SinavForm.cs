/*
 * Builds two modal dialogs for exam seating. The placement dialog collects candidate rooms from
 * the class list and the saved exam rooms. It shows them as grid rows against generated session
 * columns and floats one ComboBox over every room/session cell. Any box change, room check, filter
 * toggle or date change reruns the conflict check. Its OK button turns the chosen lessons into a
 * slot-to-room map, checks room and capacity totals, runs MultiLevelExamPlanner, then stores and
 * saves the plans under a text key. The room manager edits the shared examRoomCapacities list in
 * place and writes it out after every add, update or delete.
 */
using System.Data;
using System.Text.Json;
using DersProgrami.Models;
using DersProgrami.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Previewer;

namespace DersProgrami
{
    public partial class SinavForm : Form
    {
        /// <summary>
        /// Selects how the placement dialog calls the planner. Standart, Gelismis and Karma map to
        /// the keys "standart", "gelismis" and "karma". SubelereGore has no key of its own and
        /// falls back to "standart"; it differs by passing a resolver that returns each student's
        /// Section instead of an empty string.
        /// </summary>
        public enum KelebekTuru
        {
            Standart,
            Gelismis,
            Karma,
            SubelereGore
        }

        // ============================================================================
        // DERS YERLEŞTİRME PENCERESİ (ListLessonPlacementWindow)
        // ============================================================================

        /// <summary>
        /// Ders yerleştirme ekranını açar ve sınav planlarını oluşturur
        /// </summary>
        private void ListLessonPlacementWindow()
        {
            using Form dialog = new Form
            {
                Text = "Ders Yerleştirme",
                Width = 900,
                Height = 700,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            Label lblTitle = new Label
            {
                Text = "Dersleri Sınav Tarihinde Sekme Seçerek Belirleyin",
                Left = 20,
                Top = 15,
                Width = 500,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold)
            };

            Label lblExamDate = new Label
            {
                Text = "Sınav Tarihi:",
                Left = 540,
                Top = 15,
                Width = 70,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };

            // Starts from the main form's date but is independent afterwards. Every validation
            // call, the planner date and the saved key read this dialog's value, not
            // dtpSinavTarihi.
            DateTimePicker dtpSinavTarihiDialog = new DateTimePicker
            {
                Left = 610,
                Top = 12,
                Width = 140,
                Format = DateTimePickerFormat.Short,
                Value = dtpSinavTarihi.Value
            };

            Label lblInfo = new Label
            {
                Text = "X = ders yok, hücreden ders seç. Aynı gün aynı derslik tekrar eklenemez.",
                Left = 20,
                Top = 625,
                Width = 750,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };

            Button btnOk = new Button
            {
                Text = "Planı Oluştur & Yerleştir",
                Left = 650,
                Top = 620,
                Width = 220,
                Height = 28,
                BackColor = Color.FromArgb(124, 196, 160),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;

            Label lblRooms = new Label
            {
                Text = "Dahil Edilecek Mekanlar",
                Left = 20,
                Top = 50,
                Width = 200,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            // Items are added in the sorted order of availableExamRooms, and every item starts
            // checked. The OK handler recovers room names from the item text, so the text format
            // built below matters.
            CheckedListBox clbRooms = new CheckedListBox
            {
                Left = 20,
                Top = 72,
                Width = 250,
                Height = 255,
                CheckOnClick = true,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Checked by default, so class rooms are dropped from the final room set unless the
            // user clears it. The current value is also passed to every validation call.
            CheckBox chkExcludeClassroomsAtPlacement = new CheckBox
            {
                Left = 20,
                Top = 335,
                Width = 280,
                Text = "Yerleştirmede sınıf dersliklerini hariç tut",
                Checked = true,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };

            // Sınıf mevcutlarına göre mekanları doldur
            List<ExamRoomCapacity> availableExamRooms = new List<ExamRoomCapacity>();
            // Each class with a non-blank name and a positive StudentCount becomes a candidate
            // room, with capacity equal to its student count. A null class list yields no class
            // rooms rather than an exception, and a null GradeLevel becomes "Hepsi".
            foreach (ClassRoom classRoom in dataService.Classes ?? new List<ClassRoom>())
            {
                if (classRoom == null || string.IsNullOrWhiteSpace(classRoom.Name) || classRoom.StudentCount <= 0)
                {
                    continue;
                }

                availableExamRooms.Add(new ExamRoomCapacity
                {
                    Name = classRoom.Name.Trim(),
                    Capacity = classRoom.StudentCount,
                    GradeLevel = (classRoom.GradeLevel ?? "Hepsi").Trim()
                });
            }

            // Exam rooms saved in Mekan Yönetimi join the class rooms unless a room of that name is already listed.
            foreach (ExamRoomCapacity savedRoom in examRoomCapacities.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name) && r.Capacity > 0))
            {
                // Compared on the trimmed name, ignoring case. A saved room "9-a" is skipped when
                // a class "9-A" exists, so the class's student count wins over the saved capacity.
                if (!availableExamRooms.Any(r => string.Equals(r.Name, savedRoom.Name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                {
                    availableExamRooms.Add(new ExamRoomCapacity { Name = savedRoom.Name.Trim(), Capacity = savedRoom.Capacity, GradeLevel = (savedRoom.GradeLevel ?? "Hepsi").Trim() });
                }
            }

            // Grade levels are compared as text, so "10" sorts ahead of "9". Grid row order and
            // checklist order both follow this sorted list.
            availableExamRooms = availableExamRooms
                .OrderBy(r => r.GradeLevel, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Mekan listesine checkbox olarak ekle
            foreach (var room in availableExamRooms)
            {
                // Item text is "Name - Capacity (Grade)", for example "9-A - 32 (9)". The grade
                // part is dropped only when GradeLevel is blank, which the "Hepsi" default above
                // prevents for both sources.
                clbRooms.Items.Add($"{room.Name} - {room.Capacity}" + (string.IsNullOrWhiteSpace(room.GradeLevel) ? string.Empty : $" ({room.GradeLevel})"), true);
            }

            // Ders kataloğunu parse et (Format: Ders|Sınıf|Süre)
            List<Lesson> lessonCatalog = new List<Lesson>();
            // Each item is cast to string and split on '|'. A line with fewer than three fields is
            // skipped. The third field is never read, and every lesson gets 40 default minutes.
            // Section holds the second field, which the OK handler later compares with the room's
            // grade.
            foreach (string line in lstLessons.Items)
            {
                string[] parts = line.Split('|');
                if (parts.Length >= 3)
                {
                    lessonCatalog.Add(new Lesson
                    {
                        Name = parts[0].Trim(),
                        Section = parts[1].Trim(),
                        DefaultDurationMinutes = 40
                    });
                }
            }

            // Dinamik Oturum/Mekan Grid oluştur (satırlar = oturum listesi, sütunlar = mekan listesi)
            Dictionary<(string RoomName, int SlotIndex), ComboBox> gridDictionary = new Dictionary<(string RoomName, int SlotIndex), ComboBox>();
            DataGridView gridPlacement = new DataGridView
            {
                Left = 290,
                Top = 72,
                Width = 590,
                Height = 540,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EditMode = DataGridViewEditMode.EditOnEnter,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular),
                GridColor = Color.FromArgb(209, 209, 209)
            };

            // Grid hücrelerini doldurmak için sınav oturum planını hazırla
            ListViewItem? examInfoItem = lstExams.SelectedItems.Count > 0 ? lstExams.SelectedItems[0] : null;
            int examDurationMinutes = 120;
            // The duration comes from the selected exam's Tag dictionary. A value of "90" gives
            // 90, while "0", non-numeric text or no selected exam keep 120. It only shapes the end
            // times shown in the column headers.
            if (examInfoItem?.Tag is Dictionary<string, string> examInfo) 
            {
                if (int.TryParse(examInfo["DurationMinutes"], out int parsedDuration) && parsedDuration > 0) 
                {
                    examDurationMinutes = parsedDuration;
                }
            }

            int studentCountForGrid = students.Count;
            List<TimeSpan> startTimes = GetExamStartTimeOptions(cmbSinavBasaSaat.Text);
            int visibleSlots = 600;
            int requiredSlotsForAllStudents = Math.Max(1, (int)Math.Ceiling(studentCountForGrid / 20.0));
            // Worked example with 3 start times and 250 students: required = ceil(250/20) = 13,
            // max(600, 13) = 600, and 600/20*20 = 600; 3*200 is also 600, so there are 600 session
            // columns. With 5 start times, the first term wins at 1000. The second term exceeds
            // 600 only past 12000 students, and integer division then rounds it down to a multiple
            // of 20 (625 becomes 620).
            int slotRowCount = Math.Max(startTimes.Count * 200, (Math.Max(visibleSlots, requiredSlotsForAllStudents) / 20) * 20);
            int totalMinutes = (int)TimeSpan.FromHours(24).TotalMinutes;

            // Dinamik satırlar oluştur (Her satır bir oturumu ifade eder)
            List<(string DateText, string Start, string End)> dynamicRowLabels = new List<(string, string, string)>();
            // Slots cycle through the start times one day at a time. With 3 start times, slot 4
            // uses startTimes[1] on day offset 1 and is labelled "Gün 2".
            for (int slotIndex = 0; slotIndex < slotRowCount; slotIndex++) 
            {
                TimeSpan startTime = startTimes[slotIndex % startTimes.Count];
                int dayOffset = slotIndex / startTimes.Count;
                
                // Every day repeats the same start times. The modulo keeps the time inside one
                // day, so a value of 1500 minutes wraps to 60 and shows as 01:00.
                int plannedTotalMinutes = (int)startTime.TotalMinutes % totalMinutes;
                // End times wrap the same way without moving to the next day. A 22:30 start (1350)
                // plus 120 minutes gives 1470, which becomes 30 and shows as 00:30.
                int endTotalMinutes = (plannedTotalMinutes + examDurationMinutes) % totalMinutes;
                
                dynamicRowLabels.Add((
                    dayOffset == 0 ? "Gün 1" : $"Gün {dayOffset + 1}",
                    $"{plannedTotalMinutes / 60:00}:{plannedTotalMinutes % 60:00}",
                    $"{endTotalMinutes / 60:00}:{endTotalMinutes % 60:00}"
                ));
            }

            // Rows are rooms and columns are sessions. Column 0 holds the frozen room name, and
            // column slotRowCount+1 holds "Toplam", so 600 slots make 602 columns. With no rooms,
            // one blank row remains.
            gridPlacement.RowCount = Math.Max(1, availableExamRooms.Count);
            gridPlacement.ColumnCount = Math.Max(1, slotRowCount + 2);
            
            // 1st Column: Mekan Adı & Kapasite (Sabit)
            gridPlacement.Columns[0].HeaderText = "Mekan Adı / Kapasite";
            gridPlacement.Columns[0].Width = 180;
            gridPlacement.Columns[0].ReadOnly = true;
            gridPlacement.Columns[0].Frozen = true;

            // N. Columns: Oturumlar
            for (int slotIndex = 0; slotIndex < slotRowCount; slotIndex++) 
            {
                var (dateText, startText, endText) = dynamicRowLabels[slotIndex];
                gridPlacement.Columns[slotIndex + 1].HeaderText = $"Oturum {slotIndex + 1}\n{dateText} {startText}-{endText}";
                gridPlacement.Columns[slotIndex + 1].Width = 130;
            }

            // Son Toplam Kolonu
            gridPlacement.Columns[slotRowCount + 1].HeaderText = "Toplam";
            gridPlacement.Columns[slotRowCount + 1].Width = 60;
            gridPlacement.Columns[slotRowCount + 1].ReadOnly = true;

            // Mekan isimlerini ve kapasitelerini satırlara ekle
            for (int roomIndex = 0; roomIndex < availableExamRooms.Count; roomIndex++)
            {
                // A room's row index equals its index in availableExamRooms. The Scroll handler
                // depends on this when it finds a box's row by name.
                gridPlacement.Rows[roomIndex].Cells[0].Value = $"{availableExamRooms[roomIndex].Name} ({availableExamRooms[roomIndex].Capacity})";
            }

            // Hücreleri ComboBox ile doldur
            for (int roomIndex = 0; roomIndex < availableExamRooms.Count; roomIndex++)
            {
                for (int slotIndex = 0; slotIndex < slotRowCount; slotIndex++)
                {
                    // Cells get no editor of their own. A separate ComboBox is added as a child of
                    // the grid for each room and slot, so 30 rooms with 600 slots create 18000
                    // boxes.
                    ComboBox cmbSlot = new ComboBox 
                    { 
                        DropDownStyle = ComboBoxStyle.DropDownList, 
                        FlatStyle = FlatStyle.Flat 
                    };
                    cmbSlot.Items.Add("X");
                    
                    // Ders kataloğundaki derslerden hücreye eklenebilir dersleri hazırla
                    List<Lesson> placementRecommendations = GetPlacementRecommendationsForSlot(
                        lessonCatalog, 
                        examInfoItem?.Text, 
                        selectedGradeLevels, 
                        availableExamRooms[roomIndex].GradeLevel);

                    if (placementRecommendations.Count > 0) 
                    {
                        cmbSlot.Items.AddRange(placementRecommendations.Select(d => d.Name).ToArray());
                        // Index 0 is always "X", so index 1 is the first recommended lesson name.
                        cmbSlot.SelectedIndex = 1; // İlk dersi seçili getir
                    } 
                    else 
                    {
                        // Without recommendations, the box lists every distinct catalog name but
                        // starts on "X". The yellow tint marks these cells.
                        cmbSlot.Items.AddRange(lessonCatalog.Select(d => d.Name).Distinct().ToArray());
                        cmbSlot.SelectedIndex = 0; // X seçili getir
                        cmbSlot.BackColor = Color.FromArgb(255, 255, 200);
                    }
                    
                    // Keyed by room name and slot index. The OK handler reads the selections only
                    // through this dictionary, and the Scroll and Resize handlers reposition boxes
                    // from its keys.
                    gridDictionary[(availableExamRooms[roomIndex].Name, slotIndex)] = cmbSlot;
                    // Each change reruns the conflict check with the currently checked rooms and
                    // the filter flag. Start times are re-read from cmbSinavBasaSaat and the
                    // dialog date is used, rather than values captured when the grid was built.
                    cmbSlot.SelectedIndexChanged += (s, e) => ValidateAndHighlightPlacementConflicts(clbRooms, availableExamRooms, lessonCatalog, gridPlacement, gridDictionary, GetCheckedPlacementRoomNames(clbRooms), chkExcludeClassroomsAtPlacement.Checked, GetExamStartTimeOptions(cmbSinavBasaSaat.Text), dtpSinavTarihiDialog.Value);
                    gridPlacement.Controls.Add(cmbSlot);
                    
                    cmbSlot.Width = gridPlacement.Columns[slotIndex + 1].Width - 4;
                    cmbSlot.Height = gridPlacement.RowTemplate.Height;
                    // The position is computed, not taken from the cell: left = row header width +
                    // 180 + 130 × slotIndex − horizontal scroll + 2. This holds because every
                    // session column is set to 130. For example, unscrolled slot 2 sits at row
                    // header width + 442.
                    cmbSlot.Left = gridPlacement.RowHeadersWidth + gridPlacement.Columns[0].Width + gridPlacement.Columns[slotIndex + 1].Width * slotIndex - gridPlacement.HorizontalScrollingOffset + 2;
                    // Top = column header height + row height × roomIndex − vertical scroll + 1.
                    // Using RowTemplate.Height assumes all rows keep the template height.
                    cmbSlot.Top = gridPlacement.ColumnHeadersHeight + gridPlacement.RowTemplate.Height * roomIndex - gridPlacement.VerticalScrollingOffset + 1;
                    cmbSlot.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                }
            }

            // Grid scroll/resize olayında ComboBox'ların da kaymasını sağla
            gridPlacement.Scroll += (s, e) =>
            {
                // Scrolling a DataGridView does not move its child controls, so each box is placed
                // again with the same formulas. The row index comes from FindIndex using exact,
                // case-sensitive name equality against availableExamRooms.
                foreach (var ((roomName, colIndex), cmb) in gridDictionary)
                {
                    cmb.Left = gridPlacement.RowHeadersWidth + gridPlacement.Columns[0].Width + gridPlacement.Columns[colIndex + 1].Width * colIndex - gridPlacement.HorizontalScrollingOffset + 2;
                    cmb.Top = gridPlacement.ColumnHeadersHeight + gridPlacement.RowTemplate.Height * availableExamRooms.FindIndex(r => r.Name == roomName) - gridPlacement.VerticalScrollingOffset + 1;
                }
            };

            // Only Left is recomputed here; vertical placement is left as it was.
            gridPlacement.Resize += (s, e) =>
            {
                foreach (var ((_, colIndex), cmb) in gridDictionary)
                {
                    cmb.Left = gridPlacement.RowHeadersWidth + gridPlacement.Columns[0].Width + gridPlacement.Columns[colIndex + 1].Width * colIndex - gridPlacement.HorizontalScrollingOffset + 2;
                }
            };

            // Grid sütunları içindeki checkbox seçimlerinde olay bağla
            clbRooms.ItemCheck += (s, e) =>
            {
                // ItemCheck is raised before the checked state changes, so CheckedItems still
                // shows the old state at this point. This is the only call that also hands the
                // event args to GetCheckedPlacementRoomNames.
                ValidateAndHighlightPlacementConflicts(clbRooms, availableExamRooms, lessonCatalog, gridPlacement, gridDictionary, GetCheckedPlacementRoomNames(clbRooms, e), chkExcludeClassroomsAtPlacement.Checked, GetExamStartTimeOptions(cmbSinavBasaSaat.Text), dtpSinavTarihiDialog.Value);
            };

            chkExcludeClassroomsAtPlacement.CheckedChanged += (s, e) =>
            {
                ValidateAndHighlightPlacementConflicts(clbRooms, availableExamRooms, lessonCatalog, gridPlacement, gridDictionary, GetCheckedPlacementRoomNames(clbRooms), chkExcludeClassroomsAtPlacement.Checked, GetExamStartTimeOptions(cmbSinavBasaSaat.Text), dtpSinavTarihiDialog.Value);
            };

            dtpSinavTarihiDialog.ValueChanged += (s, e) =>
            {
                ValidateAndHighlightPlacementConflicts(clbRooms, availableExamRooms, lessonCatalog, gridPlacement, gridDictionary, GetCheckedPlacementRoomNames(clbRooms), chkExcludeClassroomsAtPlacement.Checked, GetExamStartTimeOptions(cmbSinavBasaSaat.Text), dtpSinavTarihiDialog.Value);
            };

            // Başlangıçta hücreleri kontrol et
            ValidateAndHighlightPlacementConflicts(clbRooms, availableExamRooms, lessonCatalog, gridPlacement, gridDictionary, GetCheckedPlacementRoomNames(clbRooms), chkExcludeClassroomsAtPlacement.Checked, GetExamStartTimeOptions(cmbSinavBasaSaat.Text), dtpSinavTarihiDialog.Value);

            // Dialog Kapanış Onayı (Planı Oluştur & Yerleştir)
            btnOk.Click += (s, e) =>
            {
                // The outer key is the slot index and the inner key is the room name, so each room
                // holds at most one lesson per slot.
                Dictionary<int, Dictionary<string, Lesson>> selectedLessonsByLevel = new Dictionary<int, Dictionary<string, Lesson>>();

                // Tüm satırları ve sütunları tarayıp seçilen dersleri topla
                foreach (var ((roomName, slotIndex), cmb) in gridDictionary)
                {
                    string? selectedLessonName = cmb.SelectedItem?.ToString();
                    if (string.IsNullOrWhiteSpace(selectedLessonName) || selectedLessonName == "--- Seçiniz ---")
                    {
                        continue;
                    }

                    // The lookup ignores case and prefers the catalog entry of the room's grade, so a
                    // lesson taught in several grades keeps the grade its box was offered for; a room
                    // of any grade takes the first entry with that name.
                    string? roomGrade = availableExamRooms.FirstOrDefault(r => r.Name == roomName)?.GradeLevel;
                    Lesson? lessonDefinition = lessonCatalog.FirstOrDefault(d => string.Equals(d.Name, selectedLessonName, StringComparison.CurrentCultureIgnoreCase) && d.Section == roomGrade)
                        ?? lessonCatalog.FirstOrDefault(d => string.Equals(d.Name, selectedLessonName, StringComparison.CurrentCultureIgnoreCase));
                    if (lessonDefinition != null)
                    {
                        if (!selectedLessonsByLevel.ContainsKey(slotIndex))
                        {
                            selectedLessonsByLevel[slotIndex] = new Dictionary<string, Lesson>();
                        }
                        
                        selectedLessonsByLevel[slotIndex][roomName] = lessonDefinition;
                    }
                }

                // The map stays empty when no box resolves to a catalog lesson, for example when
                // every box is on "X" and no lesson carries that name.
                if (selectedLessonsByLevel.Count == 0)
                {
                    MessageBox.Show("Lütfen en az bir ders seçiniz.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Checked item texts are stripped back to names and matched ignoring case. A room
                // counts as selected only when the stripped text equals its Name exactly, apart
                // from case.
                HashSet<string> selectedRoomNames = clbRooms.CheckedItems.Cast<object>().Select(i => StripCapacitySuffix(i.ToString())).Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
                List<ExamRoomCapacity> selectedRooms = availableExamRooms.Where(r => selectedRoomNames.Contains(r.Name)).ToList();

                if (selectedRooms.Count == 0)
                {
                    MessageBox.Show("Sınav için en az bir mekan seçilmelidir.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Class room names come from dataService.Classes; only the saved exam rooms that
                // are not class rooms pass this filter.
                if (chkExcludeClassroomsAtPlacement.Checked)
                {
                    HashSet<string> classRoomNames = (dataService.Classes ?? new List<ClassRoom>())
                        .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name))
                        .Select(c => c.Name.Trim())
                        .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

                    // Example: with class rooms 9-A and 9-B and a saved room "Salon" all checked,
                    // only "Salon" remains. If nothing remains, the dialog stays open with a
                    // warning.
                    selectedRooms = selectedRooms
                        .Where(r => !classRoomNames.Contains(r.Name))
                        .ToList();

                    if (selectedRooms.Count == 0)
                    {
                        MessageBox.Show(
                            "Seçilen mekanların tamamı sınıf dersliği olduğu için yerleştirme dışı bırakıldı.\nDevam etmek için 'Yerleştirmede sınıf dersliklerini hariç tut' seçimini kaldırın veya farklı mekan seçin.",
                            "Mekan Filtreleme",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Kapasite Kontrolü
                int totalSelectedCapacity = selectedRooms.Sum(r => r.Capacity);
                // Students who take at least one of the chosen lessons (class or grade match).
                List<Lesson> chosenLessons = selectedLessonsByLevel.SelectMany(l => l.Value.Values).ToList();
                // Each student counts once, however many chosen lessons they take, and null
                // entries are skipped. This count, not students.Count used for grid sizing, is
                // compared with capacity.
                int totalStudentsForExam = students.Count(s => s != null && chosenLessons.Any(l => MultiLevelExamPlanner.Takes(s, l)));

                if (totalStudentsForExam <= 0)
                {
                    MessageBox.Show("Seçilen derslere ait sınava girecek öğrenci bulunamadı.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (totalSelectedCapacity < totalStudentsForExam)
                {
                    // Yes synchronises and saves capacities, then rebuilds the selection and
                    // comparison. No goes straight to the planner with the current rooms. Cancel
                    // returns with the dialog still open.
                    DialogResult capacityConfirm = MessageBox.Show(
                        $"Seçili mekan kapasitesi yetersiz.\nToplam kapasite: {totalSelectedCapacity}\nSınava girecek öğrenci: {totalStudentsForExam}\n\n" +
                        "Evet: Derslik kapasitelerini sınıf mevcuduna göre senkronize et ve yeniden hesapla.\n" +
                        "Hayır: Mevcut seçimle yerleştirmeyi dene.\n" +
                        "İptal: İşlemi durdur.",
                        "Kapasite Yetersiz",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Warning);

                    if (capacityConfirm == DialogResult.Cancel)
                    {
                        return;
                    }

                    if (capacityConfirm == DialogResult.Yes)
                    {
                        SynchronizeExamRoomCapacitiesWithClasses();
                        SaveExamRoomCapacities(true);

                        // The checked rooms and the class-room filter are rebuilt with the same
                        // rules as above, so the second comparison applies the same selection.
                        // Rooms still come from availableExamRooms, which was built when the
                        // dialog opened.
                        selectedRoomNames = clbRooms.CheckedItems.Cast<object>()
                            .Select(i => StripCapacitySuffix(i.ToString()))
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

                        selectedRooms = availableExamRooms.Where(r => selectedRoomNames.Contains(r.Name)).ToList();

                        if (chkExcludeClassroomsAtPlacement.Checked)
                        {
                            HashSet<string> classRoomNames = (dataService.Classes ?? new List<ClassRoom>())
                                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name))
                                .Select(c => c.Name.Trim())
                                .ToHashSet(StringComparer.CurrentCultureIgnoreCase);

                            selectedRooms = selectedRooms
                                .Where(r => !classRoomNames.Contains(r.Name))
                                .ToList();
                        }

                        totalSelectedCapacity = selectedRooms.Sum(r => r.Capacity);
                        if (totalSelectedCapacity < totalStudentsForExam)
                        {
                            var continueAfterSync = MessageBox.Show(
                                $"Senkronizasyon sonrası kapasite hala yetersiz.\nToplam kapasite: {totalSelectedCapacity}\nSınava girecek öğrenci: {totalStudentsForExam}\n\nYine de yerleştirme denensin mi?",
                                "Kapasite Hala Yetersiz",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            // Only Yes continues; No returns with the dialog still open.
                            if (continueAfterSync != DialogResult.Yes)
                            {
                                return;
                            }
                        }
                    }
                }

                MultiLevelExamPlanner planner = new MultiLevelExamPlanner();
                string selectedPlacementTypeKey = seciliKelebekTuru switch
                {
                    KelebekTuru.Standart => "standart",
                    KelebekTuru.Karma => "karma",
                    KelebekTuru.Gelismis => "gelismis",
                    _ => "standart"
                };
                // Non-null in every mode. SubelereGore yields each student's Section, and every
                // other mode yields an empty string for all students.
                Func<Student, string>? placementSectionResolver = null;

                if (seciliKelebekTuru == KelebekTuru.SubelereGore)
                {
                    placementSectionResolver = s => s.Section;
                }
                else
                {
                    placementSectionResolver = s => string.Empty;
                }

                // The inputs are the slot-to-room lesson map, all students, the filtered rooms,
                // the dialog date, a fixed title, the mode key and the resolver. An empty result
                // leaves everything unchanged and keeps the dialog open.
                List<ExamSeatPlan> generatedPlans = planner.PlanSeatsMultiHourGroupAware(
                    selectedLessonsByLevel,
                    students,
                    selectedRooms,
                    dtpSinavTarihiDialog.Value,
                    "Sınıf Düzeyine Göre Kelebek",
                    selectedPlacementTypeKey,
                    placementSectionResolver);

                if (generatedPlans.Count == 0)
                {
                    MessageBox.Show("Yerleştirme yapılamadı.", "Uyarı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Each field gets its own list copy, as does the savedPlacements entry below. The
                // copies share the same plan objects, so adding to or removing from one list does
                // not touch the others, but edits to a plan show in all of them.
                ExamPlans = new List<ExamSeatPlan>(generatedPlans);
                lastPlacementPlans = new List<ExamSeatPlan>(generatedPlans);
                // The summary takes up to three distinct lesson names in slot order, for example
                // "Matematik/Fizik". Because the map was checked non-empty, the grade-level
                // fallback below joins with "-" only if no names come out.
                List<string> selectedLessonNames = selectedLessonsByLevel
                    .OrderBy(level => level.Key)
                    .SelectMany(level => level.Value.Values)
                    .Select(lesson => lesson.Name)
                    .Distinct()
                    .Take(3)
                    .ToList();
                string lessonSummary = selectedLessonNames.Count > 0
                    ? string.Join("/", selectedLessonNames)
                    : string.Join("-", GetSelectedGradeLevels());

                string placementPrefix = seciliKelebekTuru == KelebekTuru.SubelereGore ? "Şube Bazlı" : "Sınıf Düzeyi";
                // A key looks like "Sınıf Düzeyi - <date as yyyy-MM-dd> - Matematik/Fizik". A
                // later run with the same mode prefix, date and summary overwrites that
                // savedPlacements entry.
                string tempKey = $"{placementPrefix} - {dtpSinavTarihiDialog.Value:yyyy-MM-dd} - {lessonSummary}";
                lastPlacementKey = tempKey;
                savedPlacements[tempKey] = new List<ExamSeatPlan>(generatedPlans);

                // The placements are saved and the calendar refreshed before the new key is
                // selected and its details loaded.
                SavePlacementsToFile();
                RefreshExamCalendar();
                SelectCalendarExam(tempKey);
                LoadExamDetails(tempKey);
                
                // İstatistikleri hesapla ve göster
                string stats = GeneratePlacementStats(generatedPlans);
                MessageBox.Show(
                    $"Yerleştirme Tamamlandı!\n\n{stats}",
                    "Başarılı",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // Setting DialogResult and closing ends ShowDialog. The using declaration then
                // disposes the dialog together with its grid and all floating boxes.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            };

            dialog.Controls.Add(lblTitle);
            dialog.Controls.Add(lblExamDate);
            dialog.Controls.Add(dtpSinavTarihiDialog);
            dialog.Controls.Add(gridPlacement);
            dialog.Controls.Add(lblRooms);
            dialog.Controls.Add(clbRooms);
            dialog.Controls.Add(chkExcludeClassroomsAtPlacement);
            dialog.Controls.Add(btnOk);
            dialog.Controls.Add(lblInfo);
            // Modal with this form as owner. All handlers above run while this call blocks and
            // stop mattering once the dialog closes.
            dialog.ShowDialog(this);
        }

        // ============================================================================
        // MEKAN YÖNETİMİ ARAYÜZÜ (ManageExamRoomsWindow)
        // ============================================================================

        /// <summary>
        /// Mekan kapasitelerini silme, ekleme ve güncelleme penceresini oluşturur
        /// </summary>
        private void ManageExamRoomsWindow()
        {
            using Form form = new Form
            {
                Text = "Mekan Yonetimi",
                Width = 480,
                Height = 430,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            ComboBox cmbRoomSelect = new ComboBox
            {
                Left = 20,
                Top = 20,
                Width = 430,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            // Merges class names with saved room names and drops later case-insensitive
            // duplicates, so a class's spelling wins. The result is sorted with the default string
            // order. Here dataService.Classes must be non-null, as it is read without the fallback
            // used in the placement dialog.
            void RefreshComboBox()
            {
                List<string> classRoomNames = dataService.Classes
                    .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Name))
                    .Select(c => c.Name)
                    .ToList();

                List<string> customRoomNames = examRoomCapacities
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                    .Select(r => r.Name)
                    .ToList();

                List<string> allRoomNames = classRoomNames
                    .Concat(customRoomNames)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(n => n)
                    .ToList();

                cmbRoomSelect.Items.Clear();
                cmbRoomSelect.Items.AddRange(allRoomNames.ToArray());
                // After Clear, setting index 0 raises SelectedIndexChanged once the handler below
                // is attached. Refreshes after add, update and delete therefore overwrite txtName
                // with the first room name, but the first call here runs before the handler
                // exists.
                if (cmbRoomSelect.Items.Count > 0)
                {
                    cmbRoomSelect.SelectedIndex = 0;
                }
            }

            RefreshComboBox();

            Label lblSelectRoom = new Label { Text = "Mekan Sec (derslik/sinif/lokasyon)", Left = 20, Top = 5, Width = 250 };

            ListBox lstRooms = new ListBox { Left = 20, Top = 60, Width = 300, Height = 235 };

            // A list position equals the index in examRoomCapacities, because every entry is added
            // in order with none skipped. The selection, update and delete handlers use
            // SelectedIndex directly as that index.
            void RefreshList()
            {
                lstRooms.Items.Clear();
                foreach (ExamRoomCapacity room in examRoomCapacities)
                {
                    string gradeText = string.IsNullOrWhiteSpace(room.GradeLevel) ? "" : " | Duzey: " + room.GradeLevel;
                    lstRooms.Items.Add($"{room.Name} - {room.Capacity}{gradeText}");
                }
            }

            RefreshList();

            Label lblName = new Label { Text = "Ad", Left = 340, Top = 45, Width = 100 };
            TextBox txtName = new TextBox { Left = 340, Top = 65, Width = 110 };

            Label lblCap = new Label { Text = "Kapasite", Left = 340, Top = 105, Width = 100 };
            // Capacity is held between 1 and 100. Stored values outside this range are clamped
            // when loaded into the control.
            NumericUpDown numCap = new NumericUpDown { Left = 340, Top = 125, Width = 110, Minimum = 1, Maximum = 100, Value = 30 };

            Label lblGrade = new Label { Text = "Duzey", Left = 340, Top = 165, Width = 100 };
            ComboBox cmbGrade = new ComboBox { Left = 340, Top = 185, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbGrade.Items.AddRange(new object[] { "Hepsi", "9", "10", "11", "12" });
            cmbGrade.SelectedIndex = 0;

            cmbRoomSelect.SelectedIndexChanged += (s, e) =>
            {
                string? name = cmbRoomSelect.SelectedItem?.ToString();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    txtName.Text = name;

                    // The grade changes only when the extracted text is one of the five grade
                    // items. Otherwise the previous grade selection stays.
                    string extractedGrade = ExtractGradeLevelFromRoomName(name);
                    if (!string.IsNullOrWhiteSpace(extractedGrade) && cmbGrade.Items.Contains(extractedGrade))
                    {
                        cmbGrade.SelectedItem = extractedGrade;
                    }
                }
            };

            Button btnAdd = new Button
            {
                Text = "Ekle / Guncelle",
                Left = 20,
                Top = 350,
                Width = 140,
                Height = 28,
                BackColor = Color.FromArgb(102, 126, 234),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnAdd.FlatAppearance.BorderSize = 0;

            Button btnDelete = new Button
            {
                Text = "Sil",
                Left = 170,
                Top = 350,
                Width = 140,
                Height = 28,
                BackColor = Color.FromArgb(255, 107, 107),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnDelete.FlatAppearance.BorderSize = 0;

            Button btnUpdate = new Button
            {
                Text = "Guncelle",
                Left = 320,
                Top = 350,
                Width = 130,
                Height = 28,
                BackColor = Color.FromArgb(102, 126, 234),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            btnUpdate.FlatAppearance.BorderSize = 0;

            lstRooms.SelectedIndexChanged += (s, e) =>
            {
                if (lstRooms.SelectedIndex < 0 || lstRooms.SelectedIndex >= examRoomCapacities.Count)
                {
                    return;
                }

                var selectedRoom = examRoomCapacities[lstRooms.SelectedIndex];
                txtName.Text = selectedRoom.Name;
                // Clamped into the control's range: a stored 150 shows as 100, and 0 shows as 1.
                // Pressing update or add afterwards stores the clamped value.
                numCap.Value = Math.Max(numCap.Minimum, Math.Min(numCap.Maximum, selectedRoom.Capacity));
                if (!string.IsNullOrWhiteSpace(selectedRoom.GradeLevel) && cmbGrade.Items.Contains(selectedRoom.GradeLevel))
                {
                    cmbGrade.SelectedItem = selectedRoom.GradeLevel;
                }
                else
                {
                    // A blank grade or one not among the items falls back to "Hepsi".
                    cmbGrade.SelectedIndex = 0;
                }
            };

            btnAdd.Click += (s, e) =>
            {
                string name = txtName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Mekan adi bos olamaz.", "Uyari", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Upserts by name, ignoring case: "salon" updates an existing "Salon" and keeps
                // the original spelling. The grade is stored as the selected text, including
                // "Hepsi".
                var existing = examRoomCapacities.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (existing != null)
                {
                    existing.Capacity = (int)numCap.Value;
                    existing.GradeLevel = cmbGrade.SelectedItem?.ToString() ?? string.Empty;
                }
                else
                {
                    examRoomCapacities.Add(new ExamRoomCapacity
                    {
                        Name = name,
                        Capacity = (int)numCap.Value,
                        GradeLevel = cmbGrade.SelectedItem?.ToString() ?? string.Empty
                    });
                }

                RefreshList();
                RefreshComboBox();
                // The list and combo are rebuilt from examRoomCapacities, and the change is
                // written at once.
                SaveExamRoomsToFile();
            };

            btnUpdate.Click += (s, e) =>
            {
                if (lstRooms.SelectedIndex < 0 || lstRooms.SelectedIndex >= examRoomCapacities.Count)
                {
                    return;
                }

                string name = txtName.Text.Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Mekan adi bos olamaz.", "Uyari", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var selectedRoom = examRoomCapacities[lstRooms.SelectedIndex];
                // Works on the entry at the selected list position and may rename it. The new name
                // is written as typed, after trimming.
                selectedRoom.Name = name;
                selectedRoom.Capacity = (int)numCap.Value;
                selectedRoom.GradeLevel = cmbGrade.SelectedItem?.ToString() ?? string.Empty;

                RefreshList();
                RefreshComboBox();
                SaveExamRoomsToFile();
            };

            btnDelete.Click += (s, e) =>
            {
                if (lstRooms.SelectedIndex < 0 || lstRooms.SelectedIndex >= examRoomCapacities.Count)
                {
                    return;
                }

                // Removing an entry shifts later indices down by one. RefreshList rebuilds the
                // list so positions match the data again, and the inputs reset to 30 and "Hepsi".
                examRoomCapacities.RemoveAt(lstRooms.SelectedIndex);

                txtName.Clear();
                numCap.Value = 30;
                cmbGrade.SelectedIndex = 0;

                RefreshList();
                RefreshComboBox();
                SaveExamRoomsToFile();
            };

            form.Controls.Add(lblSelectRoom);
            form.Controls.Add(cmbRoomSelect);
            form.Controls.Add(lstRooms);
            form.Controls.Add(lblName);
            form.Controls.Add(txtName);
            form.Controls.Add(lblCap);
            form.Controls.Add(numCap);
            form.Controls.Add(lblGrade);
            form.Controls.Add(cmbGrade);
            form.Controls.Add(btnAdd);
            form.Controls.Add(btnDelete);
            form.Controls.Add(btnUpdate);
            // Modal without an explicit owner. The using declaration disposes the form and its
            // controls once it closes, after every change has already been saved.
            form.ShowDialog();
        }
    }
}

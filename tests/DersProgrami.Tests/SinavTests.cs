/*
 * Tests the exam seating planner and the exam form. Small helpers build students, timetable slots
 * and rooms, and the tests either feed them to the planner or reach the form's private members
 * through reflection with TestData.Call and Field. Planner tests check seat counts, overflow into
 * a later session, neighbour mixing and repeatability. Form tests check parsing, conflict
 * colouring, and saving and reloading placements and rooms. Every test that builds a SinavForm
 * first calls TestData.Reset, and the placement-window tests drive the modal dialogs with a 50 ms
 * WinForms timer that watches Application.OpenForms.
 */
using System.Drawing;
using System.Reflection;
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami.Tests
{
    public class SinavTests
    {
        /// <summary>
        /// Holding SinavForm's Type lets TestData.Call invoke its static private methods, because
        /// Call passes a null target when it is given a Type.
        /// </summary>
        private static readonly Type Form = typeof(SinavForm);

        /// <summary>
        /// Each class yields students named "Class/n", numbered from 1, whose Section is the last
        /// character of the class name; for example ("9-A", 2) gives 9-A/1 and 9-A/2 with Section
        /// "A".
        /// </summary>
        private static List<Student> Students(params (string ClassName, int Count)[] classes) =>
            classes.SelectMany(c => Enumerable.Range(1, c.Count).Select(i => new Student { Name = $"{c.ClassName}/{i}", Number = i, ClassName = c.ClassName, Section = c.ClassName[^1..] })).ToList();

        /// <summary>
        /// Cells are grouped into slot index → room → lesson. Repeating a room within one slot
        /// makes ToDictionary throw.
        /// </summary>
        private static Dictionary<int, Dictionary<string, Lesson>> Slots(params (int Slot, string Room, string Lesson, string Section)[] cells) =>
            cells.GroupBy(c => c.Slot).ToDictionary(g => g.Key, g => g.ToDictionary(c => c.Room, c => new Lesson { Name = c.Lesson, Section = c.Section }));

        /// <summary>
        /// Every room gets grade level "9", so only the capacities differ between the tests.
        /// </summary>
        private static List<ExamRoomCapacity> Rooms(params (string Name, int Capacity)[] rooms) =>
            rooms.Select(r => new ExamRoomCapacity { Name = r.Name, Capacity = r.Capacity, GradeLevel = "9" }).ToList();

        /// <summary>
        /// Only the slots, the students, the rooms and the seating type ("standart", "gelismis" or
        /// "karma" here) vary. The date, the exam name and the last argument stay fixed.
        /// </summary>
        private static List<ExamSeatPlan> Plan(Dictionary<int, Dictionary<string, Lesson>> slots, List<Student> students, List<ExamRoomCapacity> rooms, string type) =>
            new MultiLevelExamPlanner().PlanSeatsMultiHourGroupAware(slots, students, rooms, new DateTime(2026, 6, 1), "Deneme", type, null);

        /// <summary>
        /// The null-forgiving operator turns a renamed or missing field into a
        /// NullReferenceException, which fails the test.
        /// </summary>
        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);

        [Fact]
        public void Planner_SeatsEachStudentOncePerLessonWithinCapacity_AndOverflowsToTheNextSlot()
        {
            // Only the 7 ninth graders, 4 from 9-A and 3 from 9-B, match these grade-9 lessons.
            // The assertions expect the two 10-A students to get no Matematik seat.
            var students = Students(("9-A", 4), ("9-B", 3), ("10-A", 2));
            // Slot 0 offers Matematik in R1 and R2, which hold 3 + 2 = 5 students. The other 2
            // overflow to R1 in slot 1. Fizik is offered only to 9-A, in R2 of slot 1.
            var slots = Slots((0, "R1", "Matematik", "9"), (0, "R2", "Matematik", "9"), (1, "R1", "Matematik", "9"), (1, "R2", "Fizik", "9-A"));

            var plans = Plan(slots, students, Rooms(("R1", 3), ("R2", 2)), "standart");

            var math = plans.Where(p => p.ExamName.Contains("Matematik")).ToList();
            Assert.Equal(7, math.Select(p => p.StudentName).Distinct().Count());
            Assert.Equal(7, math.Count);
            Assert.Equal(5, math.Count(p => p.ExamName.EndsWith("Oturum 1")));
            Assert.Equal(2, math.Count(p => p.ExamName.EndsWith("Oturum 2")));
            var physics = plans.Where(p => p.ExamName.Contains("Fizik")).ToList();
            // R2 has 2 seats, so only 2 of the 4 students from 9-A sit Fizik.
            Assert.Equal(2, physics.Count);
            Assert.All(physics, p => Assert.Equal("9-A", p.OriginalClass));
            // Capacity kept, seats numbered from 1 in each room and session, nobody in two exams at once.
            foreach (var room in plans.GroupBy(p => (p.ExamName, p.ClassRoom)))
            {
                // Seat numbers within one room and session must run 1, 2, … with no gaps, in list
                // order.
                Assert.Equal(Enumerable.Range(1, room.Count()), room.Select(p => p.SeatNumber));
                Assert.True(room.Count() <= (room.Key.ClassRoom == "R1" ? 3 : 2));
            }

            // The last nine characters of ExamName, such as " Oturum 1", identify the session. A
            // name appearing twice in one session would mean a student is in two exams at once.
            Assert.All(plans.GroupBy(p => p.ExamName[^9..]), session => Assert.Equal(session.Count(), session.Select(p => p.StudentName).Distinct().Count()));
        }

        [Fact]
        public void Planner_NeighboursComeFromDifferentClassesWhereTheMixAllows()
        {
            // Dealt over two rooms, each room first gets A, A, B, B: the seating must still alternate.
            var plans = Plan(Slots((0, "R1", "Matematik", "9"), (0, "R2", "Matematik", "9")), Students(("9-A", 4), ("9-B", 4)), Rooms(("R1", 4), ("R2", 4)), "gelismis");

            // The 8 seats exactly fit the 8 students, so everyone is placed.
            Assert.Equal(8, plans.Count);
            foreach (var room in plans.GroupBy(p => p.ClassRoom))
            {
                var classes = room.OrderBy(p => p.SeatNumber).Select(p => p.OriginalClass).ToList();
                // Zip with Skip(1) pairs each seat with the next one, so every neighbouring pair
                // must come from different classes.
                Assert.All(classes.Zip(classes.Skip(1), (a, b) => (a, b)), pair => Assert.NotEqual(pair.a, pair.b));
            }

            // Expects at most two columns and seat 3 in row 2. Both rooms have a seat 3; First
            // takes whichever comes first.
            Assert.Equal((2, 2), (plans.Max(p => p.ColumnNumber), plans.First(p => p.SeatNumber == 3).RowNumber));
        }

        [Fact]
        public void Planner_GelismisSpreadsEachClassOverTheRooms_AndKarmaIsRepeatable()
        {
            var students = Students(("9-A", 4), ("9-B", 4));
            var slots = Slots((0, "R1", "Matematik", "9"), (0, "R2", "Matematik", "9"));
            var rooms = Rooms(("R1", 6), ("R2", 6));

            var spread = Plan(slots, students, rooms, "gelismis");
            // With 12 seats for 8 students, filling R1 first would leave R2 uneven. "gelismis"
            // must instead put exactly 2 students of each class in each room.
            Assert.All(spread.GroupBy(p => (p.ClassRoom, p.OriginalClass)), g => Assert.Equal(2, g.Count()));

            // The order string joins room and student name, so it captures both where and in what
            // sequence students are placed.
            string Order(List<ExamSeatPlan> plans) => string.Join(",", plans.Select(p => p.ClassRoom + p.StudentName));
            // Two "karma" runs must give the same order, so any mixing it does has to be
            // deterministic.
            Assert.Equal(Order(Plan(slots, students, rooms, "karma")), Order(Plan(slots, students, rooms, "karma")));
        }

        [Fact]
        public void StartTimes_AreParsedSortedAndNeverEmpty()
        {
            // The input mixes ';', ',' and space separators, repeats 10:30 and includes 25:00,
            // which is out of range. The expected result is sorted, without duplicates, and drops
            // 25:00.
            var times = (List<TimeSpan>)TestData.Call(Form, "GetExamStartTimeOptions", "10:30; 09:00, 10:30 25:00");
            Assert.Equal(new[] { new TimeSpan(9, 0, 0), new TimeSpan(10, 30, 0) }, times);
            // Text containing no valid time falls back to a single 09:00 start.
            Assert.Equal(new[] { new TimeSpan(9, 0, 0) }, (List<TimeSpan>)TestData.Call(Form, "GetExamStartTimeOptions", "sabah"));
        }

        [Fact]
        public void RoomNames_LoseTheirCapacitySuffix_AndGiveTheirGrade()
        {
            // Both the " - 4" capacity and the " (9)" grade are stripped from the name.
            Assert.Equal("9-A", TestData.Call(Form, "StripCapacitySuffix", "9-A - 4 (9)"));
            // Only the final " - 30" is removed, so a dash inside the room name itself survives.
            Assert.Equal("Lab - 1", TestData.Call(Form, "StripCapacitySuffix", "Lab - 1 - 30"));
            Assert.Equal("10", TestData.Call(Form, "ExtractGradeLevelFromRoomName", "10-B"));
            // A name without a leading grade number yields an empty string, not null.
            Assert.Equal("", TestData.Call(Form, "ExtractGradeLevelFromRoomName", "Spor Salonu"));
        }

        [Fact]
        public void RoomChecks_CountThePendingCheck_AndRecommendationsFollowTheChosenGrades()
        {
            using var clb = new CheckedListBox();
            clb.Items.Add("9-A - 4 (9)", true);
            clb.Items.Add("9-B - 3 (9)", false);
            // Looking the method up by its parameter types keeps the reflection lookup
            // unambiguous.
            var method = Form.GetMethod("GetCheckedPlacementRoomNames", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(CheckedListBox), typeof(ItemCheckEventArgs) }, null)!;
            // The event reports item 0 going from Checked to Unchecked. The result must follow
            // that pending NewValue, so it is empty although the list still shows item 0 checked.
            var names = (HashSet<string>)method.Invoke(null, new object[] { clb, new ItemCheckEventArgs(0, CheckState.Unchecked, CheckState.Checked) });
            Assert.Empty(names);

            var catalog = new List<Lesson> { new() { Name = "Matematik", Section = "9" }, new() { Name = "Edebiyat", Section = "10" }, new() { Name = "Kimya", Section = "11" } };
            // The chosen grades are 9 and 10, so Kimya, which is grade 11, is never offered. The
            // last argument is the room's grade.
            List<string> For(string roomGrade) => ((List<Lesson>)TestData.Call(Form, "GetPlacementRecommendationsForSlot", catalog, null, new List<string> { "9", "10" }, roomGrade)).Select(l => l.Name).ToList();
            Assert.Equal(new[] { "Edebiyat" }, For("10"));
            // "Hepsi" accepts every chosen grade and keeps the catalog order.
            Assert.Equal(new[] { "Matematik", "Edebiyat" }, For("Hepsi"));
        }

        [Fact]
        public void Conflicts_MarkUncheckedOrExcludedRooms_AndALessonRepeatedOnOneDay()
        {
            TestData.Reset();
            // 9-C is the only room that exists as a class in the data service.
            DataService.Instance.Classes = new List<ClassRoom> { new() { Name = "9-C", StudentCount = 5 } };
            using var form = new SinavForm();
            ComboBox Cell(string lesson)
            {
                var cmb = new ComboBox { BackColor = Color.White };
                cmb.Items.AddRange(new object[] { "X", "Matematik" });
                cmb.SelectedItem = lesson;
                return cmb;
            }

            // 9-A has Matematik in slots 0, 1 and 2. 9-B and 9-C have it only in slot 0.
            var cells = new Dictionary<(string RoomName, int SlotIndex), ComboBox>
            {
                [("9-A", 0)] = Cell("Matematik"), [("9-A", 1)] = Cell("Matematik"), [("9-A", 2)] = Cell("Matematik"),
                [("9-B", 0)] = Cell("Matematik"), [("9-C", 0)] = Cell("Matematik")
            };
            // With two start times a day, slots 0 and 1 fall on day 1 and slot 2 on day 2.
            var twoStartTimes = new List<TimeSpan> { new(9, 0, 0), new(10, 30, 0) };

            // Only 9-A and 9-C are passed as placement rooms, and the boolean is true.
            TestData.Call(form, "ValidateAndHighlightPlacementConflicts", null, null, null, null, cells,
                new HashSet<string> { "9-A", "9-C" }, true, twoStartTimes, DateTime.Today);

            // The first Matematik of the day in 9-A keeps its white background.
            Assert.Equal(Color.White, cells[("9-A", 0)].BackColor);
            // The second Matematik on the same day is recoloured. Slot 2 is on the next day, so it
            // stays white.
            Assert.NotEqual(Color.White, cells[("9-A", 1)].BackColor);
            Assert.Equal(Color.White, cells[("9-A", 2)].BackColor);
            // 9-B is outside the room set. 9-C is in the set but is the registered class, and both
            // are expected greyed.
            Assert.Equal(Color.Gainsboro, cells[("9-B", 0)].BackColor);
            Assert.Equal(Color.Gainsboro, cells[("9-C", 0)].BackColor);
        }

        [Fact]
        public void PlacementWindow_WarningsKeepItOpen_CapacityCountsStudents_AndASavedExamRoomSurvivesTheClassRoomFilter()
        {
            TestData.Reset();
            var dataService = DataService.Instance;
            // The class rooms hold 3 + 1 = 4 seats, but there are 5 students. This shortfall
            // produces the "Kapasite Yetersiz" step.
            dataService.Classes = new List<ClassRoom> { new() { Name = "9-A", StudentCount = 3, GradeLevel = "9" }, new() { Name = "10-A", StudentCount = 1, GradeLevel = "10" } };
            dataService.Students = Students(("9-A", 4), ("10-A", 1));
            dataService.Lessons = new List<Lesson> { new() { Name = "Matematik", GradeLevel = "9" }, new() { Name = "Edebiyat", GradeLevel = "10" } };
            // The exam room file is written before the form is built, so the form loads a 50-seat
            // hall open to every grade.
            File.WriteAllText(Path.Combine(TestData.Folder, "sinav_mekanlari.json"), "[{\"Name\":\"Spor Salonu\",\"Capacity\":50,\"GradeLevel\":\"Hepsi\"}]");
            // Forms that were already open are excluded, so only windows this test creates are
            // treated as its dialog or messages.
            var earlier = Application.OpenForms.Cast<Form>().ToList();
            using var form = new SinavForm();
            form.Show();

            // The dialog and its message boxes are modal: a timer plays the user, one step per warning.
            var step = 0;
            var ticks = 0;
            var warnings = new List<string>();
            string? dayTwoHeader = null;
            var scrolled = 0;
            var moves = new List<int>();
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var open = Application.OpenForms.Cast<Form>().Except(earlier).ToList();
                var dialog = open.FirstOrDefault(f => f.Text == "Ders Yerleştirme");
                var message = open.FirstOrDefault(f => f != form && f != dialog && f.Visible);
                // After 600 ticks, about 30 s at 50 ms, every window except the form is closed, so
                // a stuck modal loop cannot hang the test run.
                if (++ticks > 600)
                {
                    open.Where(f => f != form).ToList().ForEach(f => f.Close());
                }
                else if (message != null)
                {
                    // Any other visible new window counts as a message box. Its title is recorded
                    // and it is closed, which lets the dialog continue.
                    warnings.Add(message.Text);
                    message.Close();
                }
                else if (dialog != null && step < 3 && warnings.Count == step)
                {
                    var controls = dialog.Controls.Cast<Control>().ToList();
                    var rooms = controls.OfType<CheckedListBox>().Single();
                    var grid = controls.OfType<DataGridView>().Single();
                    var cells = grid.Controls.OfType<ComboBox>().ToList();
                    if (step == 0)
                    {
                        // The header of grid column 3 is captured for the day-2 check.
                        dayTwoHeader = grid.Columns[3].HeaderText;
                        // A low grid scrolls its rows with the wheel; each room's boxes move with its row.
                        var tops = cells.Where((c, i) => i % 600 == 0).Select(c => c.Top).ToList();
                        grid.Height = 60;
                        grid.Refresh();
                        // DoEvents lets the new height and the repaint take effect before the
                        // wheel event arrives.
                        Application.DoEvents();
                        // A delta of −120 is one wheel notch downward.
                        TestData.Call(grid, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 30, -120));
                        scrolled = grid.VerticalScrollingOffset;
                        // Each sampled box must rise by exactly the grid's vertical scrolling
                        // offset.
                        moves = cells.Where((c, i) => i % 600 == 0).Select((c, i) => tops[i] - c.Top).ToList();
                    }
                    var sportsHall = Enumerable.Range(0, rooms.Items.Count).Single(i => rooms.Items[i].ToString().StartsWith("Spor Salonu"));
                    // The combo boxes are laid out room by room, so room index × slots per room
                    // gives the first box of the sports hall row.
                    var slots = cells.Count / rooms.Items.Count;
                    cells[sportsHall * slots].SelectedItem = "Matematik";
                    cells[sportsHall * slots + 1].SelectedItem = "Edebiyat";
                    // 1: class rooms only, excluded. 2: class rooms included, 4 seats for 5 students. 3: the sports hall alone.
                    rooms.SetItemChecked(sportsHall, step == 2);
                    // Ticking the single check box leaves class rooms out: ticked on steps 0 and
                    // 2, unticked on step 1.
                    controls.OfType<CheckBox>().Single().Checked = step != 1;
                    step++;
                    var button = controls.OfType<Button>().Single();
                    // BeginInvoke queues the click, so this tick handler returns before the click
                    // starts the dialog's processing and any modal message box.
                    button.BeginInvoke(new Action(button.PerformClick));
                }
            };
            timer.Start();
            // This call blocks until the placement window closes. Meanwhile the timer plays the
            // user.
            TestData.Call(form, "ListLessonPlacementWindow");
            timer.Stop();

            Assert.Equal(new[] { "Mekan Filtreleme", "Kapasite Yetersiz", "Başarılı" }, warnings);
            // Day 2 repeats the first start time of day 1; the exam lasts the 120-minute default.
            Assert.Equal("Oturum 3\nGün 2 09:00-11:00", dayTwoHeader);
            Assert.True(scrolled > 0);
            // Three sampled boxes are expected to move, each by the same scroll offset.
            Assert.Equal(new[] { scrolled, scrolled, scrolled }, moves);
            var plans = Field<List<ExamSeatPlan>>(form, "ExamPlans");
            // The 5 plans are the four 9-A students taking Matematik and the one 10-A student
            // taking Edebiyat, all in the hall.
            Assert.Equal(5, plans.Count);
            Assert.All(plans, p => Assert.Equal("Spor Salonu", p.ClassRoom));
            // Edebiyat was placed in the hall's second slot, so its session is Oturum 2.
            Assert.Equal(1, plans.Count(p => p.ExamName.EndsWith("Edebiyat - Oturum 2")));
        }

        [Fact]
        public void PlacementWindow_ALessonOfSeveralGradesKeepsTheGradeOfItsRoom()
        {
            TestData.Reset();
            var dataService = DataService.Instance;
            dataService.Classes = new List<ClassRoom> { new() { Name = "9-A", StudentCount = 2, GradeLevel = "9" }, new() { Name = "10-A", StudentCount = 2, GradeLevel = "10" } };
            dataService.Students = Students(("9-A", 2), ("10-A", 2));
            // The same lesson name exists for grade 9 and grade 10.
            dataService.Lessons = new List<Lesson> { new() { Name = "Matematik", GradeLevel = "9" }, new() { Name = "Matematik", GradeLevel = "10" } };
            var earlier = Application.OpenForms.Cast<Form>().ToList();
            using var form = new SinavForm();
            form.Show();

            // Each class room offers its own grade's Matematik; the box for class rooms is unticked.
            var messages = new List<string>();
            var ticks = 0;
            var clicked = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var open = Application.OpenForms.Cast<Form>().Except(earlier).Where(f => f != form).ToList();
                var dialog = open.FirstOrDefault(f => f.Text == "Ders Yerleştirme");
                var message = open.FirstOrDefault(f => f != dialog && f.Visible);
                // Any message, or the timeout, ends the run. A timeout is recorded as "zaman
                // aşımı".
                if (++ticks > 600 || message != null)
                {
                    messages.Add(message?.Text ?? "zaman aşımı");
                    // The dialog itself is closed only on timeout. Otherwise it closes on its own
                    // after the message.
                    open.Where(f => f != dialog || ticks > 600).ToList().ForEach(f => f.Close());
                }
                else if (dialog != null && !clicked)
                {
                    // The flag ensures the dialog is clicked exactly once.
                    clicked = true;
                    dialog.Controls.OfType<CheckBox>().Single().Checked = false;
                    var button = dialog.Controls.OfType<Button>().Single();
                    button.BeginInvoke(new Action(button.PerformClick));
                }
            };
            timer.Start();
            TestData.Call(form, "ListLessonPlacementWindow");
            timer.Stop();

            Assert.Equal(new[] { "Başarılı" }, messages);
            var plans = Field<List<ExamSeatPlan>>(form, "ExamPlans");
            Assert.Equal(4, plans.Count);
            // Each student is expected to sit in their own class room, so the two grades'
            // Matematik exams stay apart.
            Assert.All(plans, p => Assert.Equal(p.OriginalClass, p.ClassRoom));
        }

        [Fact]
        public void FavouriteFilter_SavedAgainInOtherCase_ReplacesTheFirst()
        {
            TestData.Reset();
            DataService.Instance.Lessons = new List<Lesson> { new() { Name = "Matematik", GradeLevel = "9" } };
            using var form = new SinavForm();
            form.Show();
            // Recursion collects nested controls, each child placed before its own descendants.
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
            var button = All(form).OfType<Button>().Single(b => b.Text == "Favori Kaydet");
            // The filter text box is a sibling of the button's parent container.
            var filter = button.Parent.Parent.Controls.OfType<TextBox>().Single();

            filter.Text = "Mat";
            button.PerformClick();
            filter.Text = "mat";
            button.PerformClick();

            // Saving "mat" after "Mat" must leave a single favourite, spelled "Mat".
            Assert.Equal(new object[] { "Mat" }, button.Parent.Controls.OfType<ComboBox>().Single().Items.Cast<object>());
        }

        [Fact]
        public void Placement_IsSavedAndReadBackIntoCalendarAndDetails()
        {
            TestData.Reset();
            // The 3 students fit in R1's 5 seats within a single session.
            var plans = Plan(Slots((0, "R1", "Matematik", "9")), Students(("9-A", 2), ("9-B", 1)), Rooms(("R1", 5)), "standart");
            using (var form = new SinavForm())
            {
                Field<Dictionary<string, List<ExamSeatPlan>>>(form, "savedPlacements")["Sınıf Düzeyi - 2026-06-01 - Matematik"] = plans;
                // The using block disposes the form after saving, so the reopened form must read
                // everything back from the file.
                TestData.Call(form, "SavePlacementsToFile");
            }

            using var reopened = new SinavForm();
            var item = Assert.Single(Field<ListView>(reopened, "lstExams").Items.Cast<ListViewItem>());
            Assert.Equal("Sınıf Düzeyi - 2026-06-01 - Matematik", item.Text);
            // The list item's Tag carries the exam's settings as strings, and its duration must
            // read back as "40".
            Assert.Equal("40", ((Dictionary<string, string>)item.Tag)["DurationMinutes"]);
            TestData.Call(reopened, "LoadExamDetails", item.Text);
            // Column 6 of the details grid holds the student names, which must come back in
            // planned order.
            var rows = Field<DataGridView>(reopened, "dgvDetails").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[6].Value).ToList();
            Assert.Equal(plans.Select(p => p.StudentName), rows);
            // Loading the details is expected to add the exam to the recent records.
            Assert.Contains(item.Text, UserExperienceService.Instance.GetRecentRecords());
        }

        [Fact]
        public void Rooms_SynchronizedWithClasses_AreSavedAndReadBack()
        {
            TestData.Reset();
            // 10-B has no grade level, so its grade must come from its name.
            DataService.Instance.Classes = new List<ClassRoom> { new() { Name = "9-A", StudentCount = 25, GradeLevel = "9" }, new() { Name = "10-B", StudentCount = 30 } };
            using (var form = new SinavForm())
            {
                var rooms = Field<List<ExamRoomCapacity>>(form, "examRoomCapacities");
                // "9-a" differs only in case from the class 9-A.
                rooms.Add(new ExamRoomCapacity { Name = "9-a", Capacity = 5, GradeLevel = "9" });
                rooms.Add(new ExamRoomCapacity { Name = "Spor Salonu", Capacity = 50, GradeLevel = "Hepsi" });
                TestData.Call(form, "SynchronizeExamRoomCapacitiesWithClasses");
                TestData.Call(form, "SaveExamRoomsToFile");
            }

            using var reopened = new SinavForm();
            var saved = Field<List<ExamRoomCapacity>>(reopened, "examRoomCapacities").Select(r => $"{r.Name}:{r.Capacity}:{r.GradeLevel}");
            // "9-a" keeps its spelling but takes 9-A's count of 25, so class matching ignores
            // case. The hall is kept unchanged, and 10-B is appended after the existing rooms with
            // 30 seats and grade "10".
            Assert.Equal(new[] { "9-a:25:9", "Spor Salonu:50:Hepsi", "10-B:30:10" }, saved);
        }
    }
}

using DersProgrami.Models;

namespace DersProgrami.Services
{
    /// <summary>
    /// Butterfly seating over rooms and sessions: every student of a lesson's class or grade
    /// (Lesson.Section) gets one seat for that lesson, in a room that holds the lesson in that
    /// slot, never over the room's capacity. Students that do not fit (or already sit another
    /// exam in the slot) move on to the next slot with the same lesson.
    /// </summary>
    public class MultiLevelExamPlanner
    {
        private const int SeatsPerRow = 2;

        /// <param name="lessonsBySlot">Slot index → room name → lesson held there.</param>
        /// <param name="placementType">"standart", "karma" (repeatable mixed order) or "gelismis" (karma, and each class spread over the slot's rooms).</param>
        /// <param name="sectionResolver">Gives the group that must not sit side by side; an empty value falls back to the class.</param>
        public List<ExamSeatPlan> PlanSeatsMultiHourGroupAware(
            Dictionary<int, Dictionary<string, Lesson>> lessonsBySlot,
            List<Student> students,
            List<ExamRoomCapacity> rooms,
            DateTime examDate,
            string examName,
            string placementType,
            Func<Student, string>? sectionResolver)
        {
            var plans = new List<ExamSeatPlan>();
            var seated = new HashSet<(string LessonKey, Student Student)>();
            var type = (placementType ?? "standart").Trim().ToLowerInvariant();
            string Group(Student s)
            {
                var group = sectionResolver?.Invoke(s);
                return string.IsNullOrWhiteSpace(group) ? s.ClassName ?? string.Empty : group;
            }

            foreach (var slot in lessonsBySlot.Keys.OrderBy(k => k))
            {
                var byRoom = new Dictionary<string, Lesson>(lessonsBySlot[slot], StringComparer.CurrentCultureIgnoreCase);
                var busy = new HashSet<Student>();
                var slotRooms = rooms.Where(r => r != null && r.Capacity > 0 && r.Name != null && byRoom.ContainsKey(r.Name));
                foreach (var lessonRooms in slotRooms.GroupBy(r => LessonKey(byRoom[r.Name]), StringComparer.CurrentCultureIgnoreCase))
                {
                    var lesson = byRoom[lessonRooms.First().Name];
                    var pending = students
                        .Where(s => s != null && !busy.Contains(s) && !seated.Contains((lessonRooms.Key, s)) && Takes(s, lesson))
                        .OrderBy(Group, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(s => s.Number)
                        .ToList();
                    if (type != "standart")
                    {
                        var random = new Random(StableSeed($"{examDate:yyyyMMdd}|{examName}|{lesson.Name}|{slot}"));
                        pending = pending.OrderBy(_ => random.Next()).ToList();
                    }

                    var targets = lessonRooms.Select(r => (Room: r, Seats: new List<Student>())).ToList();
                    if (type == "gelismis")
                    {
                        // Deal each class over the rooms in turn.
                        var next = 0;
                        foreach (var student in pending.GroupBy(Group).SelectMany(g => g))
                        {
                            for (var tries = 0; tries < targets.Count; tries++)
                            {
                                var target = targets[next];
                                next = (next + 1) % targets.Count;
                                if (target.Seats.Count < target.Room.Capacity)
                                {
                                    target.Seats.Add(student);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Interleave the groups (first of each, then second of each...) and fill the rooms in order.
                        var interleaved = pending.GroupBy(Group).SelectMany(g => g.Select((s, i) => (Student: s, Rank: i))).OrderBy(x => x.Rank).Select(x => x.Student);
                        foreach (var student in interleaved)
                        {
                            var target = targets.FirstOrDefault(t => t.Seats.Count < t.Room.Capacity);
                            if (target.Seats == null)
                            {
                                break;
                            }

                            target.Seats.Add(student);
                        }
                    }

                    foreach (var (room, seats) in targets)
                    {
                        var ordered = ArrangeNeighbours(seats, Group);
                        for (var i = 0; i < ordered.Count; i++)
                        {
                            var student = ordered[i];
                            seated.Add((lessonRooms.Key, student));
                            busy.Add(student);
                            plans.Add(new ExamSeatPlan
                            {
                                ExamName = $"{examName} - {lesson.Name} - Oturum {slot + 1}",
                                StudentName = student.Name,
                                StudentNumber = student.Number.ToString(),
                                OriginalClass = student.ClassName,
                                GradeLevel = GradeOf(student.ClassName),
                                ClassRoom = room.Name,
                                SeatNumber = i + 1,
                                RowNumber = i / SeatsPerRow + 1,
                                ColumnNumber = i % SeatsPerRow + 1
                            });
                        }
                    }
                }
            }

            return plans;
        }

        /// <summary>Greedy order: always the largest remaining group that differs from the previous seat's group.</summary>
        private static List<Student> ArrangeNeighbours(List<Student> seats, Func<Student, string> group)
        {
            var queues = seats.GroupBy(group).Select(g => new Queue<Student>(g)).ToList();
            var result = new List<Student>();
            string? last = null;
            while (result.Count < seats.Count)
            {
                var pick = queues.Where(q => q.Count > 0 && group(q.Peek()) != last).OrderByDescending(q => q.Count).FirstOrDefault()
                    ?? queues.First(q => q.Count > 0);
                var student = pick.Dequeue();
                result.Add(student);
                last = group(student);
            }

            return result;
        }

        internal static bool Takes(Student student, Lesson lesson)
        {
            var section = lesson.Section?.Trim();
            return !string.IsNullOrEmpty(section)
                && (string.Equals(student.ClassName?.Trim(), section, StringComparison.CurrentCultureIgnoreCase) || GradeOf(student.ClassName) == section);
        }

        /// <summary>"10-B" → "10"; a name without leading digits gives "".</summary>
        internal static string GradeOf(string className) => new string((className ?? string.Empty).Trim().TakeWhile(char.IsDigit).ToArray());

        private static string LessonKey(Lesson lesson) => $"{lesson.Name?.Trim()}|{lesson.Section?.Trim()}";

        private static int StableSeed(string text)
        {
            var hash = 17;
            foreach (var c in text)
            {
                hash = unchecked(hash * 31 + c);
            }

            return hash;
        }
    }
}

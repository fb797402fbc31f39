/*
 * Builds a Monday-to-Friday duty roster: each day walks every location in list order and assigns
 * teachers round-robin. A null or empty teacher list gives an empty roster.
 */
using DersProgrami.Models;

namespace DersProgrami.Services
{
    public class SimpleDutyDistributor
    {
        public List<DutySchedule> DistributeDuties(List<Teacher> teachers, List<string> dutyLocations)
        {
            var schedule = new List<DutySchedule>();
            if (teachers == null || teachers.Count == 0)
            {
                return schedule;
            }

            var days = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Where(d => d != DayOfWeek.Saturday && d != DayOfWeek.Sunday).ToList();
            int teacherIndex = 0;
            
            foreach(var day in days)
            {
                foreach(var loc in dutyLocations)
                {
                    // The index runs on across days, so with 3 teachers and 2 locations Monday
                    // gets teachers 0 and 1, and Tuesday gets 2 and 0.
                    var t = teachers[teacherIndex % teachers.Count];
                    schedule.Add(new DutySchedule { TeacherName = t.FirstName + " " + t.LastName, Day = day, DutyLocation = loc });
                    teacherIndex++;
                }
            }
            return schedule;
        }
    }
}

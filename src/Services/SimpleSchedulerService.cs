using System;
using System.Collections.Generic;
using System.Linq;
using DersProgrami.Models;

namespace DersProgrami.Services
{
    public class SimpleSchedulerService
    {
        // Basit bir otomatik dağıtım: her sınıf için her haftaya ders ata
        public Dictionary<string, Dictionary<DayOfWeek, List<string>>> GenerateWeeklySchedule(
            List<ClassRoom> classes, List<Lesson> lessons, List<Teacher> teachers)
        {
            var schedule = new Dictionary<string, Dictionary<DayOfWeek, List<string>>>();
            // Only Monday to Friday get entries, so every class gets exactly five day lists, in
            // enum order starting with Monday.
            var days = Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().Where(d => d != DayOfWeek.Saturday && d != DayOfWeek.Sunday).ToList();

            var rnd = new Random();

            foreach (var cls in classes)
            {
                // her gün için boş girdiler oluştur
                var perDay = new Dictionary<DayOfWeek, List<string>>();
                foreach (var d in days)
                {
                    perDay[d] = new List<string>();
                }

                // sınıfa atanmış dersleri al
                var assignedLessons = lessons.Where(l => cls.Lessons?.Contains(l.Name) == true).ToList();
                // A class with no lessons still gets all five empty day lists, so callers can
                // index any weekday without a missing-key check.
                if (assignedLessons.Count == 0)
                {
                    // dersi olmayan sınıfa boş program ver
                    schedule[cls.Name] = perDay;
                    continue;
                }

                // basit döngüsel dağıtım: dersleri sırayla günlere yayma
                int ai = 0;
                foreach (var d in days)
                {
                    // her güne 6 slot
                    int slots = 6;
                    for (int i = 0; i < slots; i++)
                    {
                        // The modulo wraps the rotation. The check above guarantees Count is at
                        // least 1 here.
                        var les = assignedLessons[ai % assignedLessons.Count];
                        perDay[d].Add(les.Name);
                        ai++;
                    }
                }

                schedule[cls.Name] = perDay;
            }

            return schedule;
        }
    }
}

/*
 * Flags one weekday-and-hour slot as locked or unlocked for a scope type and key.
 */
using System;

namespace DersProgrami.Models
{
    public class TimeSlotLock
    {
        public string ScopeType { get; set; }
        public string ScopeKey { get; set; }
        public DayOfWeek Day { get; set; }
        public int Hour { get; set; }
        public bool IsLocked { get; set; }
    }
}

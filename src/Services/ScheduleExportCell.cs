namespace DersProgrami.Services
{
    /// <summary>
    /// One filled slot of a weekly schedule export: DayColumn counts from 1 (Monday), HourIndex from 0.
    /// </summary>
    public class ScheduleExportCell
    {
        public int DayColumn { get; set; }
        public int HourIndex { get; set; }
        public string Value { get; set; }
        public string RoomName { get; set; }
    }
}

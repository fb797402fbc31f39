/*
 * Defines data models whose properties carry default values, plus the only logic in the file:
 * AppSettings converts between a stored font-style name and System.Drawing.FontStyle, and turns
 * packed ARGB integers into theme colors according to UseDarkMode, while Lesson builds and checks
 * a split of Hours across WeeklyDistribution. The other classes are plain property bags. Most list
 * properties start as empty lists so callers can add to them at once, but ClassRoom.Lessons starts
 * as null.
 */
using System.Drawing;
using System.Linq;

namespace DersProgrami.Models
{
    /// <summary>
    /// Every property has an initializer or the type's default, so a new instance is usable before
    /// any value is assigned; callers set or override only what they need.
    /// </summary>
    public class AppSettings
    {
        public string FontFamily { get; set; } = "Segoe UI"; // Varsayılan font
        public float FontSize { get; set; } = 10F; // Varsayılan boyut
        public string FontStyleName { get; set; } = "Regular"; // Kalın/İtalik vb.
        /// <summary>
        /// Colors are kept as packed ARGB integers rather than Color values, and the Get methods
        /// below turn them back into Color with Color.FromArgb(int). SetThemeBackColor writes only
        /// this light-mode value.
        /// </summary>
        public int ThemeBackColorArgb { get; set; } = Color.FromArgb(232, 241, 250).ToArgb(); // Varsayılan açık mavi arka plan
        public int DarkModeBackColorArgb { get; set; } = Color.FromArgb(8, 26, 51).ToArgb();
        public int DarkModeForeColorArgb { get; set; } = Color.FromArgb(231, 248, 255).ToArgb();
        public int DarkModeAccentArgb { get; set; } = Color.FromArgb(0, 214, 255).ToArgb();
        public string MobileViewerBaseUrl { get; set; } = string.Empty;
        public string SolteVioApiBaseUrl { get; set; } = "https://www.vendor.example";
        public string UpdateManifestPath { get; set; } = "/api/client/update-manifest";
        public string UpdateChannel { get; set; } = "stable";
        public string TrustedUpdateHostSuffix { get; set; } = "vendor.example";
        public bool EnableSecureUpdateVerification { get; set; } = true;
        public string UpdateDownloadsFolderName { get; set; } = "updates";
        public bool AutoOpenDownloadedInstaller { get; set; } = false;
        public bool EnforceOnlineLicenseValidation { get; set; } = true;
        public int OfflineLicenseGraceDays { get; set; } = 7;

        /// <summary>
        /// Selects which branch the three Get...Color methods take. In light mode, only the back
        /// color reads a stored value; the fore and accent colors are fixed.
        /// </summary>
        public bool UseDarkMode { get; set; } = false;
        // Nöbet Modülü Özel Ayarları
        public bool DutyMonthlyOverview { get; set; } = true; // Ekrandaki checkbox için

        // Filtreleme Seçenekleri (Ders Programı Oluştururken)
        public int MinLessonsBetweenBreak { get; set; }
        /// <summary>
        /// The values in this block are only defaults. The ints set limits, and the bools and
        /// strings switch or name options. Nothing in this class checks them against each other.
        /// </summary>
        public int MaxWeeklyEmptySlots { get; set; } = 5;
        public List<string> ForbiddenTimeSlots { get; set; } = new List<string>();
        public int MaxGapBetweenLessons { get; set; } = 10;
        public int MaxDailyLessons { get; set; } = 6;
        public int MaxLessonHoursPerDay { get; set; } = 8;
        public int MaxFreePeriodsPerWeek { get; set; } = 3;
        public int MinMorningEmptyLessons { get; set; }
        public int MinAfternoonEmptyLessons { get; set; }
        public int MaxConsecutiveSameLessonPerClass { get; set; } = 2;
        public int MaxConsecutiveTeacherHours { get; set; } = 4;
        public bool PreventConsecutiveDifferentClassLessons { get; set; }
        public int MaxConsecutiveTeacherLessonsSameClass { get; set; } = 1;
        public int MaxBlocksPerDayPerClass { get; set; } = 2;
        public bool GiveTeachersFreeDay { get; set; }
        public bool EnforceSingleClassPerTeacherPerTimeSlot { get; set; } = true;
        public bool PrioritizeLessonDifficulty { get; set; }
        public bool PreferSpreadSameLessonAcrossWeek { get; set; } = true;
        public bool BalanceTeacherDailyLoad { get; set; } = true;
        public bool ReserveDailyFreeSlotPerClass { get; set; }
        public bool PreferLabLessonsAsBlocks { get; set; } = true;
        public bool AvoidCoreLessonsAtFirstHour { get; set; }
        public bool AvoidCoreLessonsAtLastHour { get; set; }
        public string NumericalLessonsPreference { get; set; } = "NoPreference";
        public string VerbalLessonsPreference { get; set; } = "NoPreference";
        public int MaxNumericalLessonsPerDay { get; set; } = 4;
        public int MaxVerbalLessonsPerDay { get; set; } = 4;
        public bool AllowDoubleLessonsOnlyForBlockCourses { get; set; }
        public int MaxSameLessonPerClassPerDay { get; set; } = 2;
        public int DistributionRetryCount { get; set; } = 60;
        public bool UseRandomizedSearch { get; set; } = true;
        public bool StrictConstraintMode { get; set; } = true;
        public bool ShowDetailedUnplacedSummary { get; set; } = true;
        public bool EnableGridResizeLock { get; set; } = true;
        public bool EnforceHighContrastUi { get; set; } = true;
        public bool WrapUppercaseHeadings { get; set; } = true;
        public bool RememberWindowBounds { get; set; } = true;
        public bool ReduceMotionEffects { get; set; } = true;
        public bool EnableGlobalShortcutHelp { get; set; } = true;
        public bool EnableMainStatusBar { get; set; } = true;
        public bool NormalizeTabOrderOnLoad { get; set; } = true;
        public bool EnableAdaptiveButtonSizing { get; set; } = true;
        public bool EnableQuickListFilter { get; set; } = true;
        public bool UseColorBlindSafePalette { get; set; } = false;
        public bool EnableStandardReportBundles { get; set; } = true;
        public bool EnablePerformanceMonitoring { get; set; } = true;
        public bool EnableLargeDataOptimizations { get; set; } = true;
        public bool EnableOnboardingCoach { get; set; } = true;
        public bool EnableOperationalDashboard { get; set; } = true;
        /// <summary>
        /// Maps FontStyleName back to a FontStyle. Only the four listed names change the result;
        /// "Regular", null and any other text all give FontStyle.Regular.
        /// </summary>
        public FontStyle GetFontStyle()
        {
            return FontStyleName switch
            {
                "Bold" => FontStyle.Bold,
                "Italic" => FontStyle.Italic,
                "BoldItalic" => FontStyle.Bold | FontStyle.Italic,
                "Underline" => FontStyle.Underline,
                _ => FontStyle.Regular
            };
        }

        /// <summary>
        /// Stores one of five names by checking the flags in priority order. Bold plus Italic wins,
        /// then Bold, then Italic, then Underline. So Bold | Underline is stored as "Bold" and
        /// comes back from GetFontStyle as plain Bold, and Strikeout alone is stored as "Regular".
        /// </summary>
        public void SetFontStyle(FontStyle style)
        {
            if (style.HasFlag(FontStyle.Bold) && style.HasFlag(FontStyle.Italic))
                FontStyleName = "BoldItalic";
            else if (style.HasFlag(FontStyle.Bold))
                FontStyleName = "Bold";
            else if (style.HasFlag(FontStyle.Italic))
                FontStyleName = "Italic";
            else if (style.HasFlag(FontStyle.Underline))
                FontStyleName = "Underline";
            else
                FontStyleName = "Regular";
        }

        /// <summary>
        /// Unlike the fore and accent colors, both modes read a stored value here. The catch branch
        /// returns the same RGB as the ThemeBackColorArgb default.
        /// </summary>
        public Color GetThemeBackColor()
        {
            try
            {
                return UseDarkMode
                    ? Color.FromArgb(DarkModeBackColorArgb)
                    : Color.FromArgb(ThemeBackColorArgb);
            }
            catch { return Color.FromArgb(232, 241, 250); } // Hata durumunda varsayılan
        }

        /// <summary>
        /// In light mode, DarkModeForeColorArgb is ignored and a fixed dark RGB is returned. In
        /// dark mode, the stored value is used, with WhiteSmoke as the fallback in the catch
        /// branch.
        /// </summary>
        public Color GetThemeForeColor()
        {
            if (!UseDarkMode)
                return Color.FromArgb(16, 45, 90);

            try
            {
                return Color.FromArgb(DarkModeForeColorArgb);
            }
            catch
            {
                return Color.WhiteSmoke;
            }
        }

        /// <summary>
        /// Follows the same pattern as GetThemeForeColor. Light mode returns a fixed RGB, and dark
        /// mode returns DarkModeAccentArgb, with another fixed RGB in the catch branch.
        /// </summary>
        public Color GetAccentColor()
        {
            if (!UseDarkMode)
                return Color.FromArgb(0, 156, 224);

            try
            {
                return Color.FromArgb(DarkModeAccentArgb);
            }
            catch
            {
                return Color.FromArgb(47, 129, 247);
            }
        }

        /// <summary>
        /// Updates only the light-mode back color. While UseDarkMode is true, GetThemeBackColor
        /// keeps returning DarkModeBackColorArgb, so the change shows only after leaving dark mode.
        /// </summary>
        public void SetThemeBackColor(Color color)
        {
            ThemeBackColorArgb = color.ToArgb();
        }
    }

    public class ClassRoom
    {
        public string Name { get; set; }
        public int NumberOfBranches { get; set; } = 1;
        public string StreamType { get; set; } = string.Empty;
        public List<string> CommonLessons { get; set; } = new();
        public List<string> UniqueLessons { get; set; } = new();
        /// <summary>
        /// Unlike CommonLessons and UniqueLessons, this list has no initializer, so it is null
        /// until a caller assigns it.
        /// </summary>
        public List<string> Lessons { get; set; }
        public int StudentCount { get; set; }
        public string GradeLevel { get; set; }
    }

    public class DutySchedule
    {
        public int WeekNumber { get; set; } = 1;
        public string TeacherName { get; set; }
        public DayOfWeek Day { get; set; }
        public string DutyLocation { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// Month and Year are taken from the local clock when the instance is created. An instance
        /// that never has them set therefore carries its creation month and year, independent of
        /// Date.
        /// </summary>
        public int Month { get; set; } = DateTime.Now.Month;
        public int Year { get; set; } = DateTime.Now.Year;
    }

    public class ExamRoomCapacity
    {
        public string Name { get; set; }
        public int Capacity { get; set; }
        public string GradeLevel { get; set; }
    }

    public class ExamSeatPlan
    {
        public string ExamName { get; set; }
        public string StudentName { get; set; }
        public string StudentNumber { get; set; }
        public string OriginalClass { get; set; }
        public string GradeLevel { get; set; }
        public string ClassRoom { get; set; }
        public int SeatNumber { get; set; }
        public int RowNumber { get; set; }
        public int ColumnNumber { get; set; }
    }

    public class Lesson
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int Hours { get; set; }
        public string GradeLevel { get; set; }
        public List<string> GradeLevels { get; set; } = new List<string>();
        public string Branch { get; set; }
        public string Room { get; set; }
        public int DifficultyLevel { get; set; } = 1;
        public List<int> WeeklyDistribution { get; set; } = new List<int>();
        public List<string> AssignedTeachers { get; set; } = new List<string>();
        public List<string> AssignedClasses { get; set; } = new List<string>();
        public string BlockPattern { get; set; } = string.Empty;
        public bool IsNonSplittableBlock { get; set; }
        public string Section { get; set; }
        public int DefaultDurationMinutes { get; set; } = 40;

        /// <summary>
        /// Compares the total of WeeklyDistribution with Hours. An empty list is valid only when
        /// Hours is 0, and the number of entries does not matter.
        /// </summary>
        public bool IsDistributionValid()
        {
            return WeeklyDistribution.Sum() == Hours;
        }

        /// <summary>
        /// Splits Hours over at most five entries as evenly as possible, with the larger shares
        /// first. For Hours = 7: Math.Min gives 5, dailyHours = 1 and remaining = 2, so the result
        /// is [2, 2, 1, 1, 1]. For Hours = 3 it is [1, 1, 1], and for Hours = 12 it is [3, 3, 2, 2,
        /// 2]. If Hours is zero or negative, the list is left empty.
        /// </summary>
        public void SetDefaultDistribution()
        {
            WeeklyDistribution.Clear();
            if (Hours > 0)
            {
                // The divisor is at least 1 inside this branch because Hours > 0, so dailyHours is
                // at least 1.
                int dailyHours = Hours / Math.Min(Hours, 5);
                int remaining = Hours % Math.Min(Hours, 5);

                // The first `remaining` entries receive one extra hour, so the entries add up to
                // exactly Hours and IsDistributionValid returns true right after this call.
                for (int i = 0; i < Math.Min(Hours, 5); i++)
                {
                    int currentDay = dailyHours + (i < remaining ? 1 : 0);
                    if (currentDay > 0) WeeklyDistribution.Add(currentDay);
                }
            }
        }
    }

    public class Meeting
    {
        public DateTime Date { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public List<string> Participants { get; set; } = new();
        public string PetitionText { get; set; } = string.Empty;
        public string AgendaItems { get; set; } = string.Empty;
        public string DecisionItems { get; set; } = string.Empty;
        /// <summary>
        /// Each new Meeting gets a fresh GUID in "N" format: 32 hex digits without hyphens.
        /// </summary>
        public string MeetingId { get; set; } = Guid.NewGuid().ToString("N");
        public DocumentType DocumentType { get; set; }
        public string DocumentNotes { get; set; } = string.Empty;
        public string AnnouncementText { get; set; } = string.Empty;
        public List<string> Attachments { get; set; } = new();
        public TimeSpan Time { get; set; }
        public string DocumentTitle { get; set; } = string.Empty;
    }
    public class OrtakDersGrubu
    {
        /// <summary>
        /// Uses the default GUID format, with hyphens, unlike Meeting.MeetingId.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public List<string> SinifAdlari { get; set; } = new List<string>();
        public string GroupName { get; set; }
        public List<OrtakDersElemani> Dersler { get; set; } = new List<OrtakDersElemani>();
        public List<OrtakDersSinifDagilim> SinifDagilimlari { get; set; } = new();

        /// <summary>
        /// Returns GroupName, so anything that shows the object through ToString displays the group
        /// name. This is null when GroupName was never set.
        /// </summary>
        public override string ToString()
        {
            return GroupName;
        }
    }
    public class OrtakDersElemani
    {
        public string DersKodu { get; set; }
        public string DersAdi { get; set; }
        public int Saat { get; set; }
        public List<int> GunlukDagilim { get; set; } = new List<int>();
    }
    /// <summary>
    /// Pairs a SinifAdi with its DersOranlari list, which starts empty.
    /// </summary>
    public class OrtakDersSinifDagilim
    {
        public string SinifAdi { get; set; }
        public List<OrtakDersOran> DersOranlari { get; set; } = new List<OrtakDersOran>();
    }
}

/*
 * Builds a standalone HTML page with one teacher's weekly timetable and writes it to disk as
 * UTF-8. The page has one row per lesson hour and one column per day. Input cells are indexed by a
 * "day|hour" key (day 1-based, hour 0-based), and this index is read while the rows are emitted.
 * All caller text passes through EscapeHtml before it is placed in the markup. If no day names are
 * given, five Turkish weekday names are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DersProgrami.Services
{
    public static class HtmlExportService
    {
        public static void ExportTeacherWeeklySchedule(
            string teacherName,
            IEnumerable<ScheduleExportCell> cells,
            int totalHours,
            IReadOnlyList<string>? dayNames,
            string outputFilePath)
        {
            // Null cells count as an empty set, and the sequence is read only once.
            var list = (cells ?? Enumerable.Empty<ScheduleExportCell>()).ToList();
            var days = dayNames != null ? dayNames.ToList() : null;
            if (days == null || days.Count == 0)
            {
                days = new List<string> { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma" };
            }
            // A totalHours of zero or less still produces one hour row.
            int dayCount = Math.Max(1, days.Count);
            int maxHour = Math.Max(1, totalHours);

            // Keys look like "2|0" for DayColumn 2, HourIndex 0. When keys repeat, the first cell
            // in input order wins. Cells whose day is above dayCount, or whose hour is at or above
            // maxHour, are never shown.
            var map = list
                .GroupBy(c => $"{c.DayColumn}|{c.HourIndex}", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First());

            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html>");
            sb.AppendLine("<html lang=\"tr\">");
            sb.AppendLine("<head>");
            sb.AppendLine("  <meta charset=\"utf-8\" />");
            sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
            sb.AppendLine($"  <title>{EscapeHtml(teacherName)} - Haftalık Ders Çizelgesi</title>");
            sb.AppendLine("  <style>");
            sb.AppendLine("    :root{--bg:#f7fbff;--card:#ffffff;--line:#d7e4f2;--accent:#0f6ab4;--text:#0f172a;}");
            sb.AppendLine("    body{font-family:'Segoe UI',Tahoma,sans-serif;background:linear-gradient(135deg,#eef7ff,#f7fbff);color:var(--text);margin:0;padding:20px;}");
            sb.AppendLine("    .wrap{max-width:1180px;margin:0 auto;background:var(--card);border:1px solid var(--line);border-radius:14px;padding:18px;box-shadow:0 10px 26px rgba(15,106,180,.08);}");
            sb.AppendLine("    h1{margin:0 0 6px 0;font-size:26px;color:var(--accent);} p.meta{margin:0 0 14px 0;color:#334155;}");
            sb.AppendLine("    table{border-collapse:collapse;width:100%;table-layout:fixed;} th,td{border:1px solid var(--line);padding:8px;vertical-align:top;}");
            sb.AppendLine("    th{background:#eaf3fd;color:#0b4e82;font-weight:700;} td.time{width:52px;text-align:center;background:#f8fbff;font-weight:600;}");
            sb.AppendLine("    td.lesson{cursor:pointer;transition:.2s;background:#fff;} td.lesson:hover{background:#eef6ff;}");
            sb.AppendLine("    .empty{color:#94a3b8;} .room{color:#334155;font-size:12px;margin-top:4px;display:block;}");
            sb.AppendLine("    @media (max-width:760px){body{padding:8px}.wrap{padding:10px}th,td{padding:5px;font-size:12px}}");
            sb.AppendLine("  </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("  <div class=\"wrap\">");
            sb.AppendLine($"    <h1>{EscapeHtml(teacherName)}</h1>");
            sb.AppendLine($"    <p class=\"meta\">Haftalık Ders Çizelgesi • Oluşturma: {DateTime.Now:dd.MM.yyyy HH:mm}</p>");
            sb.AppendLine("    <table>");
            sb.AppendLine("      <thead><tr><th>Saat</th>");
            for (int d = 0; d < dayCount; d++)
            {
                // dayCount equals days.Count here, so the index stays in range.
                sb.AppendLine($"<th>{EscapeHtml(days[d])}</th>");
            }
            sb.AppendLine("</tr></thead>");
            sb.AppendLine("      <tbody>");

            for (int h = 0; h < maxHour; h++)
            {
                sb.AppendLine("<tr>");
                // The label is 1-based while the lookup below uses the 0-based h, so label 1
                // matches HourIndex 0.
                sb.AppendLine($"<td class=\"time\">{h + 1}</td>");
                for (int d = 0; d < dayCount; d++)
                {
                    // Day columns are 1-based: the third header (d = 2) looks up keys starting
                    // with "3|", and the first hour row uses "3|0".
                    int day = d + 1;
                    string key = $"{day}|{h}";
                    // A cell that exists but holds a blank value is drawn the same as a missing
                    // one.
                    if (map.TryGetValue(key, out var cell) && !string.IsNullOrWhiteSpace(cell?.Value))
                    {
                        string value = EscapeHtml(cell.Value);
                        // The room line is added only when a room name is present.
                        string room = string.IsNullOrWhiteSpace(cell.RoomName) ? string.Empty : $"<span class=\"room\">Mekan: {EscapeHtml(cell.RoomName)}</span>";
                        sb.AppendLine($"<td class=\"lesson\" title=\"{value}\">{value}{room}</td>");
                    }
                    else
                    {
                        sb.AppendLine("<td class=\"empty\">-</td>");
                    }
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("      </tbody>");
            sb.AppendLine("    </table>");
            sb.AppendLine("  </div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            // The full path gives a bare file name the current folder, where it is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputFilePath)) ?? AppDomain.CurrentDomain.BaseDirectory);
            // Any existing file at the path is overwritten.
            File.WriteAllText(outputFilePath, sb.ToString(), Encoding.UTF8);
            LoggingService.Info("HTML export created: {Path}", outputFilePath);
        }

        /// <summary>
        /// Null or empty text gives an empty string. The ampersand is replaced first so the
        /// entities added by later replacements are not escaped again. CRLF is handled before LF so
        /// each Windows line break becomes a single &lt;br&gt;, not two.
        /// </summary>
        private static string EscapeHtml(string? text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;")
                .Replace("\r\n", "<br>")
                .Replace("\n", "<br>");
        }
    }
}

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DersProgrami.Services
{
    /// <summary>
    /// The operations, reporting, performance and accessibility centres of Ayarlar. Drafts and undo
    /// entries are JSON files in drafts/&lt;key&gt;/ and undo/&lt;key&gt;/ of the data folder, named by
    /// their time stamp so the newest sorts last.
    /// </summary>
    public sealed class ImprovementSuiteService
    {
        public static ImprovementSuiteService Instance { get; } = new();

        private readonly DataService data = DataService.Instance;

        private ImprovementSuiteService()
        {
        }

        public string GetRoleDisplayName()
        {
            // No session counts as the least privileged role.
            var session = AuthService.Instance.CurrentSession;
            var role = session == null ? UserRoleLevel.Viewer
                : session.IsAdmin ? UserRoleLevel.Admin : session.IsDemo ? UserRoleLevel.Viewer : UserRoleLevel.Editor;
            return role switch
            {
                UserRoleLevel.Admin => "Yönetici",
                UserRoleLevel.Editor => "Düzenleyici",
                _ => "Görüntüleyici"
            };
        }

        public List<string> ListDraftRevisions(string key)
        {
            var files = EntryFiles("drafts", key);
            if (files.Count == 0)
            {
                return new List<string> { "Kayıtlı draft yok: " + KeyFolder("drafts", key) };
            }

            return files.Select(f => $"{Path.GetFileName(f)}  {File.GetLastWriteTime(f):dd.MM.yyyy HH:mm:ss}  {new FileInfo(f).Length} bayt").ToList();
        }

        public bool PublishLatestDraft(string key, string dataFileName, out string restored)
        {
            restored = string.Empty;
            var latest = EntryFiles("drafts", key).LastOrDefault();
            if (latest == null)
            {
                return false;
            }

            data.WriteFileAtomic(data.GetDataPath(dataFileName), File.ReadAllText(latest, Encoding.UTF8), backupBeforeOverwrite: true);
            restored = $"{Path.GetFileName(latest)} → {dataFileName}";
            LoggingService.Info("Draft yayınlandı: {Draft} -> {File}", latest, dataFileName);
            return true;
        }

        public void PushUndo(string key, string payload)
        {
            var folder = KeyFolder("undo", key);
            Directory.CreateDirectory(folder);
            var ticks = DateTime.Now.Ticks;
            while (File.Exists(Path.Combine(folder, $"{ticks:D19}.json")))
            {
                ticks++;
            }

            File.WriteAllText(Path.Combine(folder, $"{ticks:D19}.json"), payload ?? string.Empty, Encoding.UTF8);
        }

        public bool TryUndo(string key, out string payload, out string reason)
        {
            payload = string.Empty;
            var latest = EntryFiles("undo", key).LastOrDefault();
            if (latest == null)
            {
                reason = "Undo kuyruğu boş.";
                return false;
            }

            payload = File.ReadAllText(latest, Encoding.UTF8);
            File.Delete(latest);
            var savedAt = new DateTime(long.Parse(Path.GetFileNameWithoutExtension(latest), CultureInfo.InvariantCulture));
            reason = $"{key} verisi {savedAt:dd.MM.yyyy HH:mm:ss} tarihli değişiklikten önceki haline döndü.";
            LoggingService.Info("Undo uygulandı: {Key} {Entry}", key, Path.GetFileName(latest));
            return true;
        }

        public bool ValidateBackupFile(string path, out string message)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                using var sha = SHA256.Create();
                var hash = Convert.ToHexString(sha.ComputeHash(bytes));
                var json = IsReadableJson(File.ReadAllText(path, Encoding.UTF8));
                message = $"Dosya: {path}\nBoyut: {bytes.Length} bayt\nSHA256: {hash}\nJSON: {(json ? "okunabilir" : "okunamadı")}";
                return json;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                message = "Dosya okunamadı: " + ex.Message;
                return false;
            }
        }

        public List<string> ReadAuditLines(int count)
        {
            var lines = TailLines(LoggingService.LogFilePath, count);
            return lines.Count > 0 ? lines : new List<string> { "Log kaydı yok: " + LoggingService.LogFilePath };
        }

        public List<string> RunCoreHealthChecks()
        {
            var lines = new List<string>();
            foreach (var file in new[] { "appsettings.json", "ogretmenler.json", "siniflar.json", "dersler.json", "ogrenciler.json", "nobetler.json", "okul.json" })
            {
                var path = data.GetDataPath(file);
                if (!File.Exists(path))
                {
                    lines.Add($"[BİLGİ] {file} henüz yok.");
                    continue;
                }

                bool readable;
                try { readable = IsReadableJson(File.ReadAllText(path, Encoding.UTF8)); }
                catch (IOException) { readable = false; }
                lines.Add(readable ? $"[OK] {file} okunabilir." : $"[HATA] {file} okunamıyor.");
            }

            foreach (var (name, folder) in new[] { ("Veri klasörü", data.GetDataPath(string.Empty)), ("Yedek klasörü", data.GetBackupsPath()) })
            {
                try
                {
                    var probe = Path.Combine(folder, ".yazma_testi");
                    File.WriteAllText(probe, "ok");
                    File.Delete(probe);
                    lines.Add($"[OK] {name} yazılabilir.");
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    lines.Add($"[HATA] {name} yazılamıyor: {ex.Message}");
                }
            }

            var s = data.AppSettings;
            var ranges = new[]
            {
                ("Yazı boyutu", s.FontSize, 8f, 24f),
                ("Günlük en fazla ders", (float)s.MaxDailyLessons, 1f, 16f),
                ("Günlük en fazla ders saati", (float)s.MaxLessonHoursPerDay, 1f, 16f),
                ("Dağıtım deneme sayısı", (float)s.DistributionRetryCount, 1f, 10000f)
            };
            foreach (var (name, value, min, max) in ranges)
            {
                lines.Add(value >= min && value <= max ? $"[OK] {name}: {value}" : $"[HATA] {name} aralık dışında: {value} ({min}-{max})");
            }

            var problems = FindRecordLinkProblems();
            lines.Add(problems.Count == 0 ? "[OK] Kayıtlar arası bağlantılar tutarlı." : $"[HATA] {problems.Count} bağlantı sorunu:");
            lines.AddRange(problems.Select(p => "  - " + p));
            return lines;
        }

        /// <summary>The record-link checks, shared by VeriKontrolForm and RunCoreHealthChecks.</summary>
        public List<string> FindRecordLinkProblems()
        {
            var classes = new HashSet<string>(data.Classes.Select(c => c.Name ?? string.Empty));
            var lessons = data.Lessons;
            var lessonNames = new HashSet<string>(lessons.Select(l => l.Name ?? string.Empty));
            var teachers = new HashSet<string>(data.Teachers.Select(t => $"{t.FirstName} {t.LastName}".Trim()));
            var students = data.Students;
            var problems = new List<string>();

            problems.AddRange(students.Where(st => !classes.Contains(st.ClassName ?? string.Empty))
                .Select(st => $"Öğrenci {st.Number} {st.Name}: '{st.ClassName}' sınıfı yok."));
            foreach (var lesson in lessons)
            {
                problems.AddRange(lesson.AssignedTeachers.Where(t => !teachers.Contains(t ?? string.Empty))
                    .Select(t => $"Ders {lesson.Name}: '{t}' öğretmeni yok."));
                problems.AddRange(lesson.AssignedClasses.Where(c => !classes.Contains(c ?? string.Empty))
                    .Select(c => $"Ders {lesson.Name}: '{c}' sınıfı yok."));
            }

            foreach (var cls in data.Classes)
            {
                problems.AddRange((cls.Lessons ?? new List<string>()).Concat(cls.CommonLessons).Concat(cls.UniqueLessons).Distinct()
                    .Where(l => !lessonNames.Contains(l ?? string.Empty))
                    .Select(l => $"Sınıf {cls.Name}: '{l}' dersi yok."));
            }

            problems.AddRange(students.GroupBy(st => st.Number).Where(g => g.Count() > 1)
                .Select(g => $"Öğrenci numarası {g.Key} {g.Count()} kez kullanılmış: {string.Join(", ", g.Select(st => st.Name))}"));
            return problems;
        }

        public string CreateStandardReportBundle(string name, string source, IEnumerable<string> lines)
        {
            var folder = data.GetDataPath("reports");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            var body = lines?.ToList() ?? new List<string>();
            var header = new[]
            {
                "Rapor: " + name,
                "Kaynak: " + source,
                "Oluşturulma: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
                "Kullanıcı rolü: " + GetRoleDisplayName(),
                "Sürüm: " + Application.ProductVersion,
                "Satır sayısı: " + body.Count,
                new string('-', 60)
            };
            data.WriteFileAtomic(path, string.Join(Environment.NewLine, header.Concat(body)) + Environment.NewLine, false);
            LoggingService.Info("Rapor paketi üretildi: {Path}", path);
            return path;
        }

        public List<string> ReadPerformanceMetrics(int count)
        {
            var lines = TailLines(PerformanceService.MetricsFilePath, count);
            return lines.Count > 0 ? lines : new List<string> { "Performans metriği yok: " + PerformanceService.MetricsFilePath };
        }

        public string BuildPerformanceSummary()
        {
            var metrics = ParseMetrics();
            if (metrics.Count == 0)
            {
                return "Henüz performans metriği yok." + (data.AppSettings.EnablePerformanceMonitoring ? string.Empty : " Performans izleme kapalı.");
            }

            var sorted = metrics.Select(m => m.Ms).OrderBy(v => v).ToList();
            var p95 = sorted[Math.Max(0, (int)Math.Ceiling(sorted.Count * 0.95) - 1)];
            // The hottest operation is the one with the largest total time.
            var hottest = metrics.GroupBy(m => m.Operation).OrderByDescending(g => g.Sum(m => m.Ms)).First();
            return $"Ölçüm sayısı: {sorted.Count}\nOrtalama: {sorted.Average():0.##} ms\nP95: {p95:0.##} ms\nMaksimum: {sorted.Last():0.##} ms\n"
                + $"En sıcak işlem: {hottest.Key} (toplam {hottest.Sum(m => m.Ms):0.##} ms, {hottest.Count()} kez)";
        }

        public string BuildOperationalDashboard()
        {
            if (!data.AppSettings.EnableOperationalDashboard)
            {
                return "Operasyon dashboard kapalı. Erişilebilirlik ve Onboarding kartından açılabilir.";
            }

            var health = RunCoreHealthChecks();
            var metrics = ParseMetrics();
            var perf = metrics.Count == 0 ? "ölçüm yok" : $"{metrics.Count} ölçüm, ort. {metrics.Average(m => m.Ms):0.##} ms";
            return $"Rol: {GetRoleDisplayName()} | Audit: {TailLines(LoggingService.LogFilePath, 200).Count} satır | "
                + $"Sağlık: {health.Count(l => l.StartsWith("[HATA]"))} hata, {health.Count(l => l.StartsWith("[OK]"))} başarılı | Performans: {perf}";
        }

        public List<string> BuildAccessibilityChecklist()
        {
            var s = data.AppSettings;
            string State(bool on) => on ? "[Açık]  " : "[Kapalı]";
            return new List<string>
            {
                State(s.EnforceHighContrastUi) + " Yüksek kontrast",
                State(s.EnableGlobalShortcutHelp) + " Kısayol yardımı (F1)",
                State(s.ReduceMotionEffects) + " Hareket azaltma",
                State(s.UseColorBlindSafePalette) + " Renk körlüğüne uygun palet",
                State(s.WrapUppercaseHeadings) + " Büyük harf başlıkları kaydır",
                State(s.EnableAdaptiveButtonSizing) + " Uyarlanabilir düğme boyutu"
            };
        }

        private string KeyFolder(string kind, string key) => data.GetDataPath(Path.Combine(kind, key));

        private List<string> EntryFiles(string kind, string key)
        {
            var folder = KeyFolder(kind, key);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        private static bool IsReadableJson(string text)
        {
            try
            {
                using var _ = JsonDocument.Parse(text);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static List<string> TailLines(string path, int count)
        {
            if (!File.Exists(path))
            {
                return new List<string>();
            }

            // The writer (Serilog, PerformanceService) may hold the file open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                lines.Add(line);
            }

            return lines.Skip(Math.Max(0, lines.Count - count)).ToList();
        }

        private List<(string Operation, double Ms)> ParseMetrics()
        {
            var result = new List<(string, double)>();
            foreach (var line in TailLines(PerformanceService.MetricsFilePath, int.MaxValue))
            {
                var parts = line.Split(';');
                if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms))
                {
                    result.Add((parts[0], ms));
                }
            }

            return result;
        }
    }
}

using System.Text;
using System.Text.Json;
using DersProgrami.Models;

namespace DersProgrami.Services
{
    /// <summary>
    /// Process-wide access to the JSON data files in the data folder (the program's base
    /// directory). Every getter reads its file, so what another part wrote directly is what it
    /// returns; every setter saves its file atomically with a backup of the previous content.
    /// </summary>
    public sealed class DataService
    {
        public static DataService Instance { get; } = new();

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private readonly object sync = new();
        private readonly string dataFolder = AppDomain.CurrentDomain.BaseDirectory;

        private DataService()
        {
        }

        public AppSettings AppSettings { get => Load<AppSettings>("appsettings.json"); set => Save("appsettings.json", value); }
        public List<Teacher> Teachers { get => Load<List<Teacher>>("ogretmenler.json"); set => Save("ogretmenler.json", value); }
        public List<ClassRoom> Classes { get => Load<List<ClassRoom>>("siniflar.json"); set => Save("siniflar.json", value); }
        public List<Lesson> Lessons { get => Load<List<Lesson>>("dersler.json"); set => Save("dersler.json", value); }
        public List<DutySchedule> Duties { get => Load<List<DutySchedule>>("nobetler.json"); set => Save("nobetler.json", value); }
        public SchoolInfo SchoolInfo { get => Load<SchoolInfo>("okul.json"); set => Save("okul.json", value); }

        public List<Student> Students
        {
            get => Load<List<Student>>("ogrenciler.json");
            set
            {
                // The previous content goes onto the undo stack, so "Global Undo (Öğrenci)" can bring it back.
                var path = GetDataPath("ogrenciler.json");
                if (File.Exists(path))
                {
                    ImprovementSuiteService.Instance.PushUndo("ogrenciler", File.ReadAllText(path, Encoding.UTF8));
                }

                Save("ogrenciler.json", value);
            }
        }

        public string GetDataPath(string fileName)
        {
            return Path.Combine(dataFolder, fileName);
        }

        public string GetBackupsPath()
        {
            var folder = GetDataPath("backups");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Writes to a temporary file beside the target and then replaces the target, so a crash
        /// never leaves half a file. With the flag set, an existing file is first copied into the
        /// backups folder under a time-stamped name.
        /// </summary>
        public void WriteFileAtomic(string path, string content, bool backupBeforeOverwrite)
        {
            lock (sync)
            {
                var fullPath = Path.GetFullPath(path);
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? dataFolder);
                if (backupBeforeOverwrite && File.Exists(fullPath))
                {
                    var backupName = $"{Path.GetFileNameWithoutExtension(fullPath)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{Path.GetExtension(fullPath)}";
                    File.Copy(fullPath, Path.Combine(GetBackupsPath(), backupName), true);
                }

                var tempPath = fullPath + ".tmp";
                File.WriteAllText(tempPath, content ?? string.Empty, Encoding.UTF8);
                if (File.Exists(fullPath))
                {
                    File.Replace(tempPath, fullPath, null);
                }
                else
                {
                    File.Move(tempPath, fullPath);
                }
            }
        }

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        private T Load<T>(string fileName) where T : new()
        {
            try
            {
                var path = GetDataPath(fileName);
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) ?? new T();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
            }

            return new T();
        }

        private void Save<T>(string fileName, T value) where T : new()
        {
            WriteFileAtomic(GetDataPath(fileName), JsonSerializer.Serialize(value ?? new T(), JsonOptions), backupBeforeOverwrite: true);
        }
    }
}

using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DersProgrami.Tests
{
    /// <summary>
    /// The program keeps its data in its base directory, which for the tests is their own output
    /// folder: each test starts from an empty data set.
    /// </summary>
    internal static class TestData
    {
        private static readonly string[] Files =
        {
            "appsettings.json", "ogretmenler.json", "siniflar.json", "dersler.json", "nobetler.json", "okul.json",
            "ogrenciler.json", "kullanicilar.json", "remember.session", "remember.credentials", "ux_recent_records.json",
            "ux_favorite_filters.json", "ux_action_stats.json", "onboarding_state.json", "performance_metrics.log",
            "sinav_mekanlari.json", "sinav_yerlesimleri.json", "lisans.token"
        };

        private static readonly string[] Folders = { "backups", "snapshots", "drafts", "undo", "reports", "plugins", "updates" };

        public static string Folder => AppDomain.CurrentDomain.BaseDirectory;

        public static void Reset()
        {
            foreach (var file in Files)
            {
                File.Delete(Path.Combine(Folder, file));
            }

            foreach (var folder in Folders.Select(f => Path.Combine(Folder, f)).Where(Directory.Exists))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Calls a private or internal member of the program, as the form that owns it does.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return type.GetMethod(method, flags)!.Invoke(target is Type ? null : target, args);
        }
    }
}

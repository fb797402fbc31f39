using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace DersProgrami.Services
{
    public static class PerformanceService
    {
        private static readonly object Sync = new();

        /// <summary>One "operation;milliseconds" line per measured operation.</summary>
        public static string MetricsFilePath => DataService.Instance.GetDataPath("performance_metrics.log");

        /// <summary>
        /// With large-data optimisations on, a grid paints double-buffered and stops measuring
        /// every row for automatic sizing.
        /// </summary>
        public static void ApplyGridPerformanceDefaults(DataGridView grid)
        {
            if (grid == null || !DataService.Instance.AppSettings.EnableLargeDataOptimizations)
            {
                return;
            }

            typeof(DataGridView).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(grid, true, null);
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        }

        /// <summary>Runs the action and records its duration while performance monitoring is on.</summary>
        public static void Measure(string operation, Action action)
        {
            var watch = Stopwatch.StartNew();
            action();
            watch.Stop();
            if (!DataService.Instance.AppSettings.EnablePerformanceMonitoring)
            {
                return;
            }

            lock (Sync)
            {
                File.AppendAllText(MetricsFilePath, $"{operation};{watch.Elapsed.TotalMilliseconds.ToString("0.##", CultureInfo.InvariantCulture)}{Environment.NewLine}");
            }
        }
    }
}

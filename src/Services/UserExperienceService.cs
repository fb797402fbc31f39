/*
 * Provides a single shared service for small user-interface conveniences. It keeps three JSON
 * stores under DataService data paths: recent records capped at ten, favorite filters keyed as
 * "screen::name", and per-action counters that turn into shortcut tips. Each store is handled as a
 * full read, change and write of its file under one shared lock, so calls from different threads
 * in this process apply one after another. Alongside these it offers stateless WinForms helpers: a
 * self-closing toast, a modal progress dialog that runs work on a background task with
 * cancellation, a bulk cell edit for selected grid rows, text lookups for help and error hints,
 * and a one-time demo student file.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;

namespace DersProgrami.Services
{
    public sealed class UserExperienceService
    {
        /// <summary>
        /// The private constructor leaves this as the only instance; it is created when the type is
        /// first used and reuses DataService.Instance.
        /// </summary>
        public static UserExperienceService Instance { get; } = new();

        private readonly DataService dataService = DataService.Instance;
        /// <summary>
        /// Guards every load-modify-save sequence on the three UX files. Without it, two concurrent
        /// updates could both read the old file and one change would be lost.
        /// </summary>
        private readonly object sync = new();

        /// <summary>
        /// Key is the trimmed screen key and the trimmed record id joined with "::". It identifies
        /// an entry for replacement, while ScreenKey and RecordId keep the untrimmed input.
        /// </summary>
        private sealed class RecentRecordItem
        {
            public string Key { get; set; } = string.Empty;
            public string ScreenKey { get; set; } = string.Empty;
            public string RecordId { get; set; } = string.Empty;
            public string DisplayText { get; set; } = string.Empty;
            public DateTime LastUsedUtc { get; set; }
        }

        private UserExperienceService()
        {
        }

        /// <summary>
        /// Screen "Dersler" with id " 12 " gives key "Dersler::12". Any existing entry with that
        /// key, ignoring case, is removed, the new one goes to the front, and the list is cut to
        /// the ten newest before saving.
        /// </summary>
        public void AddRecentRecord(string screenKey, string recordId, string displayText)
        {
            lock (sync)
            {
                var items = LoadRecentRecords();
                var key = (screenKey ?? "").Trim() + "::" + (recordId ?? "").Trim();
                items.RemoveAll(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                items.Insert(0, new RecentRecordItem
                {
                    Key = key,
                    ScreenKey = screenKey ?? string.Empty,
                    RecordId = recordId ?? string.Empty,
                    DisplayText = displayText ?? string.Empty,
                    LastUsedUtc = DateTime.UtcNow
                });

                // Son 10 kayıt tutulsun.
                if (items.Count > 10)
                    items = items.Take(10).ToList();

                SaveRecentRecords(items);
            }
        }

        /// <summary>
        /// Sorts by LastUsedUtc rather than trusting file order. A max of zero or less still
        /// returns one entry. Only display texts are returned, so two records with the same text
        /// appear twice.
        /// </summary>
        public List<string> GetRecentRecords(int max = 10)
        {
            lock (sync)
            {
                var items = LoadRecentRecords()
                    .OrderByDescending(x => x.LastUsedUtc)
                    .Take(Math.Max(1, max))
                    .Select(x => x.DisplayText)
                    .ToList();
                return items;
            }
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. A null or unknown key falls through to the
        /// generic sentence. No lock is taken because no stored state is read.
        /// </summary>
        public string GetContextHelp(string screenKey)
        {
            var key = (screenKey ?? string.Empty).Trim().ToLowerInvariant();
            return key switch
            {
                "genelbilgiler" => "Okul temel ayarlarını ve ders saatlerini buradan düzenleyin.",
                "nobet" => "Filtrelerle hafta/ay seçin, çizelgeyi önizleyip yazdırın.",
                "sinav" => "Takvimden sınav seçip detay listesini ve sınıf dağılımını inceleyin.",
                "toplanti" => "Toplantı kartı seçip gündem, karar ve duyuru metni oluşturun.",
                _ => "Bu ekranda işlemleri üstteki butonlardan adım adım yürütebilirsiniz."
            };
        }

        /// <summary>
        /// Shows a borderless, topmost, non-modal message and returns at once. A null or disposed
        /// owner makes the call do nothing.
        /// </summary>
        public void ShowToast(Form owner, string message, bool isError = false)
        {
            if (owner == null || owner.IsDisposed) return;

            var toast = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                Width = 340,
                Height = 74,
                TopMost = true,
                BackColor = isError ? Color.FromArgb(124, 30, 38) : Color.FromArgb(27, 90, 52)
            };

            var lbl = new Label
            {
                Dock = DockStyle.Fill,
                Text = message,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            toast.Controls.Add(lbl);

            // Places the toast 20 pixels inside the bottom-right corner of the working area on the
            // owner's screen. For a working area with Right 1920 and Bottom 1040, Left = 1560 and
            // Top = 946.
            var wa = Screen.FromControl(owner).WorkingArea;
            toast.Left = wa.Right - toast.Width - 20;
            toast.Top = wa.Bottom - toast.Height - 20;

            var t = new System.Windows.Forms.Timer { Interval = 2200 };
            // Stops the timer before closing the toast so the handler runs only once, then
            // disposes the timer.
            t.Tick += (_, _) =>
            {
                t.Stop();
                toast.Close();
                t.Dispose();
            };

            // The countdown starts only when the toast is first shown, so the full 2200 ms counts
            // from its appearance.
            toast.Shown += (_, _) => t.Start();
            toast.Show(owner);
        }

        /// <summary>
        /// Blocks the caller in a modal dialog until the work returns. The result is false whenever
        /// cancellation was requested, even if the work finished anyway. An exception thrown by the
        /// work is thrown again here after the dialog closes.
        /// </summary>
        public bool RunWithCancellableProgress(Form owner, string title, Action<CancellationToken> work)
        {
            using var cts = new CancellationTokenSource();
            using var dialog = new Form
            {
                Text = title,
                Width = 420,
                Height = 140,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var pb = new ProgressBar { Dock = DockStyle.Top, Height = 22, Style = ProgressBarStyle.Marquee };
            var lbl = new Label { Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Text = "İşlem sürüyor..." };
            var btnCancel = new Button { Dock = DockStyle.Bottom, Height = 32, Text = "İptal" };

            // Cancel only signals the token; the dialog stays up until the work itself notices the
            // token and returns.
            btnCancel.Click += (_, _) => cts.Cancel();

            // Docked controls are laid out starting from the last one added, so the progress bar
            // takes the top edge, the label sits under it, and the button stays at the bottom.
            dialog.Controls.Add(btnCancel);
            dialog.Controls.Add(lbl);
            dialog.Controls.Add(pb);

            // Written on the worker thread and read only after ShowDialog returns. By then the
            // task has completed, because closing is refused until it has.
            Exception? captured = null;
            var task = Task.Run(() =>
            {
                try
                {
                    work(cts.Token);
                }
                catch (Exception ex)
                {
                    captured = ex;
                }
            }, cts.Token);

            // The close box acts as cancel: the dialog stays open until the work returns.
            dialog.FormClosing += (_, e) =>
            {
                if (!task.IsCompleted)
                {
                    cts.Cancel();
                    e.Cancel = true;
                }
            };

            // Awaits the task on the UI thread, then closes the dialog. Because the task is
            // complete at that point, the FormClosing handler lets the close go through.
            dialog.Shown += async (_, _) =>
            {
                await task;
                dialog.Close();
            };

            dialog.ShowDialog(owner);

            if (captured != null)
                throw captured;

            return !cts.IsCancellationRequested;
        }

        /// <summary>
        /// Builds the same "screen::name" key as the getter below. Saving an existing name,
        /// ignoring case, overwrites its payload, and a null payload is stored as empty text.
        /// </summary>
        public void SaveFavoriteFilter(string screenKey, string filterName, string payload)
        {
            lock (sync)
            {
                var map = LoadFavoriteFilters();
                var key = (screenKey ?? "").Trim() + "::" + (filterName ?? "").Trim();
                map[key] = payload ?? string.Empty;
                SaveFavoriteFilters(map);
            }
        }

        /// <summary>
        /// Keys saved as "Nobet::Haftalik" come back as "Haftalik" for screenKey "nobet", because
        /// the prefix match ignores case. A null or blank screen key matches only filters saved
        /// with an empty screen part.
        /// </summary>
        public Dictionary<string, string> GetFavoriteFilters(string screenKey)
        {
            lock (sync)
            {
                var map = LoadFavoriteFilters();
                var prefix = (screenKey ?? "").Trim() + "::";
                return map
                    .Where(kvp => kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(k => k.Key.Substring(prefix.Length), v => v.Value, StringComparer.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the same value into one named column of every row in SelectedRows and returns how
        /// many rows were changed. A null grid or a blank or unknown column name returns 0 without
        /// touching anything.
        /// </summary>
        public int ApplyBulkTextEdit(DataGridView grid, string columnName, string value)
        {
            if (grid == null || string.IsNullOrWhiteSpace(columnName))
                return 0;
            if (!grid.Columns.Contains(columnName))
                return 0;

            var idx = grid.Columns[columnName].Index;
            var changed = 0;
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                if (row?.Cells == null || idx < 0 || idx >= row.Cells.Count)
                    continue;
                row.Cells[idx].Value = value;
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Lowercases the message and tests the patterns in order, returning the first match. "HTTP
        /// error: JSON deserialize failed" gets the JSON hint, because that check comes before the
        /// network check.
        /// </summary>
        public string GetSolutionHint(string rawError)
        {
            var text = (rawError ?? string.Empty).ToLowerInvariant();
            if (text.Contains("file") && text.Contains("used by another process"))
                return "Dosya başka bir süreçte açık. Uygulamayı kapatıp tekrar deneyin.";
            if (text.Contains("json") && text.Contains("deserialize"))
                return "JSON formatını kontrol edin veya son yedekten geri yükleyin.";
            if (text.Contains("network") || text.Contains("http"))
                return "Ağ bağlantısını kontrol edip işlemi tekrar deneyin.";
            return "İşlemi tekrar deneyin; devam ederse günlük kayıtlarıyla birlikte destek ekibine iletin.";
        }

        /// <summary>
        /// Blank names are ignored. Otherwise the stored count for the name is increased by one,
        /// starting at 1 if the name is new, and the file is rewritten under the lock.
        /// </summary>
        public void RegisterAction(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
                return;

            lock (sync)
            {
                var stats = LoadActionStats();
                if (stats.TryGetValue(actionName, out var n))
                    stats[actionName] = n + 1;
                else
                    stats[actionName] = 1;
                SaveActionStats(stats);
            }
        }

        /// <summary>
        /// Checks four fixed action names in a fixed order, and a tip appears once that action's
        /// count reaches 5. Names must match the keys as RegisterAction stored them.
        /// </summary>
        public List<string> GetShortcutSuggestions()
        {
            lock (sync)
            {
                var stats = LoadActionStats();
                var suggestions = new List<string>();
                if (stats.TryGetValue("Dersler", out var dersOpen) && dersOpen >= 5)
                    suggestions.Add("Dersler için F2 kısayolunu kullanabilirsiniz.");
                if (stats.TryGetValue("Sınıflar", out var sinifOpen) && sinifOpen >= 5)
                    suggestions.Add("Sınıflar için F3 kısayolunu kullanabilirsiniz.");
                if (stats.TryGetValue("Nöbetler", out var nobetOpen) && nobetOpen >= 5)
                    suggestions.Add("Nöbetler için F4 kısayolunu kullanabilirsiniz.");
                if (stats.TryGetValue("Sınavlar", out var sinavOpen) && sinavOpen >= 5)
                    suggestions.Add("Sınavlar için F5 kısayolunu kullanabilirsiniz.");
                return suggestions;
            }
        }

        /// <summary>
        /// Writes three demo students only when the student file does not exist yet, so an existing
        /// file, even an empty one, is never replaced. Unlike the UX stores, this write is made
        /// with backupBeforeOverwrite set to true.
        /// </summary>
        public void EnsureSampleDataMode()
        {
            var studentPath = dataService.GetDataPath("ogrenciler.json");
            if (File.Exists(studentPath))
                return;

            var students = new List<DersProgrami.Models.Student>
            {
                new() { Name = "Demo Öğrenci 1", Number = 1001, ClassName = "9-A" },
                new() { Name = "Demo Öğrenci 2", Number = 1002, ClassName = "9-A" },
                new() { Name = "Demo Öğrenci 3", Number = 1003, ClassName = "10-A" }
            };
            var json = JsonSerializer.Serialize(students, new JsonSerializerOptions { WriteIndented = true });
            dataService.WriteFileAtomic(studentPath, json, backupBeforeOverwrite: true);
        }

        /// <summary>
        /// Each path is resolved through DataService on every access rather than being cached.
        /// </summary>
        private string RecentRecordsPath => dataService.GetDataPath("ux_recent_records.json");
        private string FavoriteFiltersPath => dataService.GetDataPath("ux_favorite_filters.json");
        private string ActionStatsPath => dataService.GetDataPath("ux_action_stats.json");

        /// <summary>
        /// A missing file or a JSON null gives an empty list. Malformed JSON makes JsonSerializer
        /// throw, and the exception reaches the public caller.
        /// </summary>
        private List<RecentRecordItem> LoadRecentRecords()
        {
            if (!File.Exists(RecentRecordsPath))
                return new List<RecentRecordItem>();
            var json = File.ReadAllText(RecentRecordsPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<List<RecentRecordItem>>(json) ?? new List<RecentRecordItem>();
        }

        /// <summary>
        /// Writes the whole list back through DataService.WriteFileAtomic without a backup copy;
        /// the other two Save methods do the same.
        /// </summary>
        private void SaveRecentRecords(List<RecentRecordItem> items)
        {
            var json = JsonSerializer.Serialize(items ?? new List<RecentRecordItem>(), new JsonSerializerOptions { WriteIndented = true });
            dataService.WriteFileAtomic(RecentRecordsPath, json, backupBeforeOverwrite: false);
        }

        private Dictionary<string, string> LoadFavoriteFilters()
        {
            if (!File.Exists(FavoriteFiltersPath))
                return new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            var json = File.ReadAllText(FavoriteFiltersPath, Encoding.UTF8);
            // A deserialized dictionary has no comparer of its own, so it is copied into a
            // case-insensitive one, as for a missing file.
            return new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>(), StringComparer.CurrentCultureIgnoreCase);
        }

        private void SaveFavoriteFilters(Dictionary<string, string> map)
        {
            var json = JsonSerializer.Serialize(map ?? new Dictionary<string, string>(), new JsonSerializerOptions { WriteIndented = true });
            dataService.WriteFileAtomic(FavoriteFiltersPath, json, backupBeforeOverwrite: false);
        }

        /// <summary>
        /// A missing file gives an empty case-insensitive map. A JSON null also gives an empty map.
        /// </summary>
        private Dictionary<string, int> LoadActionStats()
        {
            if (!File.Exists(ActionStatsPath))
                return new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            var json = File.ReadAllText(ActionStatsPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<Dictionary<string, int>>(json)
                   ?? new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        }

        private void SaveActionStats(Dictionary<string, int> stats)
        {
            var json = JsonSerializer.Serialize(stats ?? new Dictionary<string, int>(), new JsonSerializerOptions { WriteIndented = true });
            dataService.WriteFileAtomic(ActionStatsPath, json, backupBeforeOverwrite: false);
        }
    }
}

/*
 * Main application window that swaps full-size module forms into a single host panel and keeps a
 * factory for the current one, so snapshot restores and plug-in runs can rebuild it from the
 * current data. Menu clicks and the F4/F5/F7/F8 keys both go through OpenModule, which times
 * ShowModule, records the action and refreshes the status bar with the module's help key. The
 * snapshot, recent-record and plug-in submenus are rebuilt by FillMenu each time they open, so
 * they reflect the files and records present at that moment. Snapshots are collected and applied
 * through AyarlarForm's static helpers, and plug-ins run against DataService.Instance.
 */
using System.Reflection;
using DersProgrami.Plugins;
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>
    /// Main window: hosts one module form at a time (F4 Nöbetler, F5 Sınavlar, F7 Ders Dağıtımı,
    /// F8 Ayarlar) and offers snapshots, recent records, plug-ins and sign-out.
    /// </summary>
    public class AnaForm : Form
    {
        /// <summary>
        /// Plug-ins and snapshot restores work on this same DataService instance.
        /// </summary>
        private readonly DataService dataService = DataService.Instance;
        private readonly UserExperienceService ux = UserExperienceService.Instance;
        /// <summary>
        /// Holds exactly one child at a time: the start-up hint label until the first module opens,
        /// then the current module form.
        /// </summary>
        private readonly Panel moduleHost = new() { Dock = DockStyle.Fill };
        private readonly ToolStripStatusLabel lblUser = new();
        private readonly ToolStripStatusLabel lblHelp = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ToolStripStatusLabel lblSuggestion = new();
        private readonly StatusStrip statusBar = new();
        /// <summary>
        /// Null until a module is opened; RefreshCurrentPanel then calls it again to build a new
        /// instance of the same module.
        /// </summary>
        private Func<Form> currentFactory;
        /// <summary>
        /// Key passed to GetContextHelp for the status bar; empty before any module is opened.
        /// </summary>
        private string currentHelpKey = string.Empty;

        public AnaForm()
        {
            Text = "Ders Programı";
            Width = 1200;
            Height = 800;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            var settings = dataService.AppSettings;
            var menu = new MenuStrip();
            menu.Items.Add(MenuItem("Sınavlar (F5)", OpenSinavlar));
            menu.Items.Add(MenuItem("Nöbetler (F4)", OpenNobetler));
            menu.Items.Add(MenuItem("Ders Dağıtımı (F7)", OpenDersDagitimi));
            menu.Items.Add(MenuItem("Ayarlar (F8)", OpenAyarlar));

            var snapshotMenu = new ToolStripMenuItem("Anlık Görüntüler");
            var restoreMenu = new ToolStripMenuItem("Geri Yükle");
            snapshotMenu.DropDownItems.Add(MenuItem("Anlık Görüntü Al...", TakeSnapshot));
            snapshotMenu.DropDownItems.Add(restoreMenu);
            restoreMenu.DropDownItems.Add(new ToolStripMenuItem("(yok)") { Enabled = false });
            // Snapshot files are listed again on every opening; each item captures its own
            // FilePath, and clicking it asks for confirmation before restoring.
            restoreMenu.DropDownOpening += (_, _) => FillMenu(restoreMenu, SnapshotService.ListSnapshots(null).Select(s => MenuItem($"{s.Timestamp:dd.MM.yyyy HH:mm:ss} - {s.Label}", () => RestoreSnapshotWithConfirm(s.FilePath))));
            menu.Items.Add(snapshotMenu);

            var recentMenu = new ToolStripMenuItem("Son Kayıtlar");
            recentMenu.DropDownItems.Add(new ToolStripMenuItem("(yok)") { Enabled = false });
            recentMenu.DropDownOpening += (_, _) => FillMenu(recentMenu, ux.GetRecentRecords().Select(r => new ToolStripMenuItem(r)));
            menu.Items.Add(recentMenu);

            var pluginMenu = new ToolStripMenuItem("Eklentiler");
            pluginMenu.DropDownItems.Add(new ToolStripMenuItem("(yok)") { Enabled = false });
            // Plug-in DLLs are loaded and new plug-in instances created each time this menu opens;
            // each item's tooltip shows the plug-in's Description.
            pluginMenu.DropDownOpening += (_, _) => FillMenu(pluginMenu, LoadPlugins(dataService.GetDataPath("plugins")).Select(p =>
            {
                var item = MenuItem(p.Name, () => RunPlugin(p));
                item.ToolTipText = p.Description;
                return item;
            }));
            menu.Items.Add(pluginMenu);
            menu.Items.Add(MenuItem("Oturumu Kapat", SignOut));

            moduleHost.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Bir modül seçin: Sınavlar (F5), Nöbetler (F4), Ders Dağıtımı (F7), Ayarlar (F8). Yardım: F1"
            });

            statusBar.Items.AddRange(new ToolStripItem[] { lblUser, lblHelp, lblSuggestion });
            // The bar is built either way; EnableMainStatusBar only decides whether it is visible,
            // and UpdateStatusBar still fills it when hidden.
            statusBar.Visible = settings.EnableMainStatusBar;

            // The fill panel is added before the status bar and menu because WinForms docks from
            // the last-added control backwards, so the edges are claimed first and the panel takes
            // the space left over.
            Controls.Add(moduleHost);
            Controls.Add(statusBar);
            Controls.Add(menu);
            MainMenuStrip = menu;

            GridResizeLockService.Start();
            UiProductivityService.AttachWindowStatePersistence(this, "AnaForm", settings);
            // Theme and tab order wait for Load so the whole control tree exists; the status bar
            // text is filled here for the first time.
            Load += (_, _) =>
            {
                ApplyTheme(settings.GetThemeBackColor());
                if (settings.NormalizeTabOrderOnLoad)
                {
                    UiProductivityService.NormalizeTabOrder(this);
                }

                UpdateStatusBar();
            };
            // Shown fires once the window is visible, so the first-run message appears over the
            // main window rather than before it.
            Shown += (_, _) => ShowOnboardingHint();
        }

        public void RefreshCurrentPanel()
        {
            // Does nothing before the first module opens; afterwards it discards the current
            // module and builds a new one from the stored factory.
            if (currentFactory != null)
            {
                ShowModule(currentFactory);
            }
        }

        public void ApplyTheme(Color color)
        {
            // Restyles this window from the current AppSettings; ShowModule calls it after every
            // swap so the newly added module is styled too.
            UiStyleService.ApplyTheme(this, dataService.AppSettings);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                // F1 is consumed even when shortcut help is turned off, so it never reaches the
                // focused control.
                case Keys.F1:
                    if (dataService.AppSettings.EnableGlobalShortcutHelp)
                    {
                        UiProductivityService.ShowShortcutHelp(this);
                    }
                    return true;
                // Each module key returns true so handling stops here; any other key goes on to
                // the base implementation.
                case Keys.F4: OpenNobetler(); return true;
                case Keys.F5: OpenSinavlar(); return true;
                case Keys.F7: OpenDersDagitimi(); return true;
                case Keys.F8: OpenAyarlar(); return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OpenSinavlar() => OpenModule("Sınavlar", "sinav", () => new SinavForm());

        private void OpenNobetler() => OpenModule("Nöbetler", "nobet", () => new NobetForm());

        private void OpenDersDagitimi() => OpenModule("Ders Dağıtımı", "dersdagitimi", () => new DersDagitimForm());

        private void OpenAyarlar() => OpenModule("Ayarlar", "ayarlar", () => new AyarlarForm());

        private void OpenModule(string actionName, string helpKey, Func<Form> factory)
        {
            // Only the module's construction and display are timed; the help key, action record
            // and status bar update run after the measurement.
            PerformanceService.Measure("Modül açılışı: " + actionName, () => ShowModule(factory));
            currentHelpKey = helpKey;
            ux.RegisterAction(actionName);
            UpdateStatusBar();
        }

        private void ShowModule(Func<Form> factory)
        {
            // The factory builds a new form on each call, so reopening or refreshing a module
            // never reuses an old instance.
            var module = factory();
            // A Form can only be placed inside another control once TopLevel is false; no border
            // and Fill docking make it cover the host panel.
            module.TopLevel = false;
            module.FormBorderStyle = FormBorderStyle.None;
            module.Dock = DockStyle.Fill;

            // Layout is suspended so removing the old child and adding the new one cost a single
            // layout pass.
            moduleHost.SuspendLayout();
            // The list is copied first because disposing a control removes it from Controls, which
            // would change the collection being iterated; this also disposes the start-up label.
            foreach (Control old in moduleHost.Controls.Cast<Control>().ToList())
            {
                old.Dispose();
            }

            moduleHost.Controls.Add(module);
            moduleHost.ResumeLayout();
            // Stored only after the module is in place, so an exception from the factory leaves
            // the previous factory for RefreshCurrentPanel.
            currentFactory = factory;
            module.Show();
            ApplyTheme(BackColor);
        }

        private void UpdateStatusBar()
        {
            var session = AuthService.Instance.CurrentSession;
            // With no session the user shows as "-"; the role name comes from
            // ImprovementSuiteService either way.
            lblUser.Text = $"Kullanıcı: {session?.UserName ?? "-"} ({ImprovementSuiteService.Instance.GetRoleDisplayName()})";
            lblHelp.Text = ux.GetContextHelp(currentHelpKey);
            lblSuggestion.Text = string.Join(" ", ux.GetShortcutSuggestions());
        }

        private void ShowOnboardingHint()
        {
            // Only the file's existence matters; its content is just the UTC time in the
            // round-trip "O" format.
            var statePath = dataService.GetDataPath("onboarding_state.json");
            if (!dataService.AppSettings.EnableOnboardingCoach || File.Exists(statePath))
            {
                return;
            }

            // Written before the message is shown, so later starts find the file and skip the
            // hint; the doubled braces produce literal JSON braces.
            dataService.WriteFileAtomic(statePath, $"{{ \"ShownAtUtc\": \"{DateTime.UtcNow:O}\" }}", backupBeforeOverwrite: false);
            MessageBox.Show(this,
                "Hoş geldiniz! Üstteki menüden veya F4, F5, F7, F8 tuşlarıyla modülleri açabilirsiniz. Verilerinizi Ayarlar › Veri Merkezi'nden içe aktarabilir, F1 ile kısayolları görebilirsiniz.",
                "İlk Kullanım", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void TakeSnapshot()
        {
            var label = AskText("Anlık Görüntü Al", "Anlık görüntü etiketi:");
            // Null means the dialog was closed without OK; an empty label confirmed with OK is
            // still used.
            if (label == null)
            {
                return;
            }

            var snapshot = CreateSnapshot(label);
            ux.ShowToast(this, "Anlık görüntü alındı: " + Path.GetFileName(snapshot.FilePath));
        }

        internal SnapshotMetadata CreateSnapshot(string label)
        {
            // Collects every data set through AyarlarForm.CollectAllData and writes them as one
            // JSON snapshot; the returned metadata supplies the file name for the toast.
            return SnapshotService.CreateJsonSnapshot(null, label, AyarlarForm.CollectAllData(dataService));
        }

        private void RestoreSnapshotWithConfirm(string filePath)
        {
            if (MessageBox.Show(this, "Tüm veriler bu anlık görüntüdeki hâline döndürülecek. Devam edilsin mi?", "Geri Yükle",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // RefreshCurrentPanel then rebuilds the open module so it shows the restored data
            // instead of what it had loaded before.
            RestoreSnapshot(filePath);
            ux.ShowToast(this, "Anlık görüntü geri yüklendi.");
            RefreshCurrentPanel();
        }

        internal void RestoreSnapshot(string filePath)
        {
            // A null result leaves all data untouched; otherwise the snapshot's data goes to
            // AyarlarForm.ApplyAllData.
            var data = SnapshotService.LoadSnapshot<AyarlarForm.TumVeriler>(filePath);
            if (data != null)
            {
                AyarlarForm.ApplyAllData(dataService, data);
            }
        }

        /// <summary>Every public IPlugin implementation in the DLLs of the folder; a DLL that does not load is skipped.</summary>
        internal static List<IPlugin> LoadPlugins(string folder)
        {
            var plugins = new List<IPlugin>();
            // A missing plugins folder gives an empty list, which FillMenu shows as the disabled
            // "(yok)" item.
            if (!Directory.Exists(folder))
            {
                return plugins;
            }

            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    // Only public, non-abstract classes assignable to IPlugin are created, through
                    // their public parameterless constructor; a type without one throws, and the
                    // catch logs that like a load failure.
                    plugins.AddRange(Assembly.LoadFrom(file).GetExportedTypes()
                        .Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                        .Select(t => (IPlugin)Activator.CreateInstance(t)));
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and the loop continues with the next
                    // DLL.
                    LoggingService.Info("Plug-in not loaded: {Path} {Error}", file, ex.Message);
                }
            }

            return plugins;
        }

        private void RunPlugin(IPlugin plugin)
        {
            try
            {
                plugin.Execute(dataService);
                // The panel is rebuilt after a plug-in runs, since the plug-in may have changed
                // the data; an exception from either step goes to the message below.
                RefreshCurrentPanel();
            }
            catch (Exception ex)
            {
                // The solution hint is looked up from the exception message.
                MessageBox.Show(this, $"{plugin.Name} çalıştırılamadı: {ex.Message}\n\nÇözüm önerisi: {ux.GetSolutionHint(ex.Message)}",
                    "Eklenti", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SignOut()
        {
            AuthService.Instance.Logout();
            Close();
        }

        private static ToolStripMenuItem MenuItem(string text, Action onClick)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) => onClick();
            return item;
        }

        private static void FillMenu(ToolStripMenuItem menu, IEnumerable<ToolStripMenuItem> items)
        {
            // ToArray materializes the caller's deferred Select here, so the menu items are
            // created only when the menu opens.
            menu.DropDownItems.Clear();
            menu.DropDownItems.AddRange(items.ToArray());
            // An empty source puts the disabled "(yok)" placeholder back, so an empty submenu
            // still shows one entry.
            if (menu.DropDownItems.Count == 0)
            {
                menu.DropDownItems.Add(new ToolStripMenuItem("(yok)") { Enabled = false });
            }
        }

        private string AskText(string title, string prompt)
        {
            using var dialog = new Form { Text = title, Width = 380, Height = 150, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            var textBox = new TextBox { Left = 12, Top = 34, Width = 340 };
            var ok = new Button { Text = "Tamam", Left = 252, Top = 66, Width = 100, DialogResult = DialogResult.OK };
            dialog.Controls.AddRange(new Control[] { new Label { Text = prompt, Left = 12, Top = 10, Width = 340 }, textBox, ok });
            dialog.AcceptButton = ok;
            // Returns the text on OK (Enter also triggers OK through AcceptButton); closing the
            // dialog any other way returns null.
            return dialog.ShowDialog(this) == DialogResult.OK ? textBox.Text : null;
        }
    }
}

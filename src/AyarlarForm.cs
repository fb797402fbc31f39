/*
 * Builds the settings screen as a grid of clickable cards, each opening a modal action center
 * whose buttons run theme, typography, data, report and maintenance tasks through DataService and
 * ImprovementSuiteService. CreateSettingsCard records every card in the cards list so ApplyTheme
 * can hand them to StyleCard after the generic recursive theming pass. Export gathers all data
 * into TumVeriler, wraps it in a Base64 payload with an HMAC keyed by ExportIntegritySecret, and
 * writes it atomically. Import checks extension and size, then verifies and unwraps that envelope
 * or falls back to plain TumVeriler JSON, replaces the service's data and reapplies the theme.
 * Settings changes follow one pattern: read AppSettings, change it, assign it back, then reapply
 * the theme or font.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using DersProgrami.Models;
using Serilog;
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>
    /// Built borderless and docked to fill, so it sits inside a parent window as a page;
    /// YukleVerileri and ApplyTheme reach that parent through ParentForm when it is an AnaForm.
    /// </summary>
    public class AyarlarForm : Form
    {
        /// <summary>
        /// Key for the HMAC that BuildSecureExportEnvelope writes and TryParseImportedData checks.
        /// Both read this one constant, so a file verifies only under the value it was exported
        /// with. Changing it makes every earlier envelope-format export fail with the integrity
        /// error instead of falling back to the plain format.
        /// </summary>
        private const string ExportIntegritySecret = "EXPORT_INTEGRITY_SECRET_PLACEHOLDER";
        /// <summary>
        /// Stamped into each export. On import, an envelope whose Version is below this, such as 0
        /// when the property is absent, is not treated as signed and goes to the plain-JSON path
        /// instead.
        /// </summary>
        private const int SecureExportVersion = 2;
        /// <summary>
        /// Import size ceiling: 25 × 1024 × 1024 = 26,214,400 bytes, passed to
        /// SecurityService.IsSafeFileSize before the file is read into memory.
        /// </summary>
        private const long MaxImportFileBytes = 25L * 1024 * 1024;
        /// <summary>
        /// Outer scroll container; its AutoScroll lets the card grid grow taller than the window.
        /// </summary>
        private Panel rootPanel = null!;
        /// <summary>
        /// Flow panel holding the cards. AdjustCardWidths resizes its direct children and returns
        /// early while it has none.
        /// </summary>
        private FlowLayoutPanel cardHost = null!;
        private readonly DataService dataService = DataService.Instance;
        private readonly ImprovementSuiteService improvementService = ImprovementSuiteService.Instance;
        /// <summary>
        /// Every card made by CreateSettingsCard. ApplyTheme runs StyleCard over this list after
        /// the recursive pass has painted the cards in the plain theme colours.
        /// </summary>
        private readonly List<Panel> cards = new();

        public AyarlarForm()
        {
            Text = "Ayarlar";
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;

            var settings = dataService.AppSettings;
            // Uses the stored typography. AdjustGlobalFontSize and ResetTypography rebuild this
            // font the same way after a change.
            Font = new Font(settings.FontFamily, settings.FontSize, settings.GetFontStyle());

            rootPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.Transparent
            };

            // Docked to the top and auto-sized, this table grows to the cards' total height inside
            // the scrolling root panel instead of being clipped to the visible area.
            var scrollHost = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                RowCount = 1,
                AutoSize = true,
                Padding = new Padding(30)
            };
            scrollHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Wraps left to right, so the number of cards per row follows from the widths
            // AdjustCardWidths assigns.
            cardHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 0),
                BackColor = Color.Transparent
            };

            // Each of the ten cards is bound to one Open...Center method; the lambda defers that
            // call until the card is clicked.
            cardHost.Controls.Add(CreateSettingsCard("Veri Merkezi", "Yedekleme, geri yükleme, veri klasörü ve JSON aktarım işlemleri.", "Veri", () => OpenBackupCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Veri Sağlığı", "Tutarlılık kontrolü, test çalıştırma ve açık panel yenileme.", "Kontrol", () => OpenDataHealthCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Görünüm ve Tema", "Tema rengi, koyu mod ve varsayılan görünüme dönüş işlemleri.", "Tema", () => OpenAppearanceCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Yazı ve Ölçek", "Yazı tipi penceresi, hızlı büyüt-küçült ve varsayılan tipografi.", "Tipografi", () => OpenTypographyCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Lisans ve Güncelleme", "Lisans yönetimi ve güncelleme denetimi.", "Sistem", () => OpenLicenseUpdateCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Operasyon Merkezi", "Rol, öğrenci draftları, geri alma, yedek doğrulama ve audit kayıtları.", "Operasyon", () => OpenOperationalCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Raporlama Merkezi", "Standart rapor paketi üretimi ve rapor klasörü.", "Rapor", () => OpenReportingCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Performans Merkezi", "Performans özeti, operasyon dashboard, metrikler ve büyük veri ayarı.", "Performans", () => OpenPerformanceCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Erişilebilirlik ve Onboarding", "Erişilebilirlik kontrol listesi, onboarding ve dashboard anahtarları.", "Erişim", () => OpenAccessibilityOpsCenter()));
            cardHost.Controls.Add(CreateSettingsCard("Hakkında", "Program amacı, sürüm ve temel destek bilgilendirmesi.", "Bilgi", () => OpenAboutSupportCenter()));

            // The nesting is root panel, then table, then flow panel, then cards; ApplyTheme walks
            // this whole tree starting from Controls.
            scrollHost.Controls.Add(cardHost, 0, 0);
            rootPanel.Controls.Add(scrollHost);
            Controls.Add(rootPanel);

            // Widths are recomputed on every resize and once more on Load, when ClientSize first
            // reflects the docked size.
            Resize += (_, _) => AdjustCardWidths();
            Load += (_, _) =>
            {
                AdjustCardWidths();
                // The theme is applied on Load so StyleCard replaces the light colours hard-coded
                // in CreateSettingsCard with those of the current mode.
                ApplyTheme(dataService.AppSettings.GetThemeBackColor());
            };
        }

        /// <summary>
        /// Builds one card from nested panels. The outer card shows as a one-pixel border around
        /// the surface, an accent strip sits at the top, and a padded content panel holds the
        /// badge, title, description and hint. The Tag strings on the inner controls are the keys
        /// StyleCard matches. An unmatched tag falls back to transparent for panels or the theme
        /// text colour for labels, so tags here and in StyleCard must change together.
        /// </summary>
        private Panel CreateSettingsCard(string title, string description, string badge, Action onClick)
        {
            var card = new Panel
            {
                Width = 360,
                Height = 192,
                Margin = new Padding(10),
                Padding = new Padding(1), // Daha ince kenarlık
                BorderStyle = BorderStyle.None,
                Cursor = Cursors.Hand,
                Tag = badge,
                BackColor = Color.FromArgb(160, 198, 232)
            };

            // Tagged "CardSurface", so StyleCard gives it the dark or light surface colour.
            var surface = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(241, 248, 255),
                Tag = "CardSurface"
            };

            // The 7-pixel top strip; it takes clicks but no hover handlers.
            var accent = new Panel
            {
                Dock = DockStyle.Top,
                Height = 7,
                BackColor = Color.FromArgb(58, 136, 214),
                Tag = "CardAccent"
            };

            var content = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14, 10, 14, 10),
                BackColor = Color.Transparent
            };

            var badgeHost = new Panel
            {
                Dock = DockStyle.Top,
                Height = 24,
                BackColor = Color.Transparent,
                Tag = "CardBadgeHost"
            };

            // A fixed 92-pixel badge docked left in its 24-pixel host. Its font, like the other
            // card labels', is set explicitly, so it does not follow the typography settings.
            var lblBadge = new Label
            {
                Dock = DockStyle.Left,
                Width = 92,
                Text = badge,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(227, 238, 250),
                ForeColor = Color.FromArgb(40, 90, 150),
                Font = new Font("Segoe UI", 8.3f, FontStyle.Bold),
                Tag = "CardBadge"
            };

            var lblTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 38,
                Text = title,
                Font = new Font("Segoe UI", 12.8f, FontStyle.Bold),
                Tag = "CardTitle"
            };

            var lblDescription = new Label
            {
                Dock = DockStyle.Top,
                Height = 72,
                Text = description,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(70, 70, 70),
                Tag = "CardDescription"
            };

            var lblOpenHint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 25,
                Text = "Kartı aç  >",
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 102, 176),
                TextAlign = ContentAlignment.MiddleRight,
                Tag = "CardHint"
            };

            // Hover sets fixed light highlight colours whatever the dark-mode setting and
            // lengthens the hint text. On leave the hint text is reset here because StyleCard
            // changes only colours.
            void AnimateCard(bool hover)
            {
                if (!hover)
                {
                    // Leaving restores the colours of the current theme, light or dark.
                    StyleCard(card, dataService.AppSettings);
                    lblOpenHint.Text = "Kartı aç  >";
                    return;
                }

                card.BackColor = Color.FromArgb(112, 174, 232);
                surface.BackColor = Color.FromArgb(230, 242, 255);
                accent.BackColor = Color.FromArgb(15, 112, 204);
                lblBadge.BackColor = Color.FromArgb(206, 227, 249);
                lblOpenHint.Text = "Kartı açmak için tıkla  >";
            }

            // Enter and leave are wired on the card and each nested control because WinForms
            // raises them per control. Moving onto a child raises the parent's leave and then the
            // child's enter, so the card stays highlighted while the pointer is anywhere over it.
            card.MouseEnter += (_, _) => AnimateCard(true);
            card.MouseLeave += (_, _) => AnimateCard(false);
            surface.MouseEnter += (_, _) => AnimateCard(true);
            surface.MouseLeave += (_, _) => AnimateCard(false);
            content.MouseEnter += (_, _) => AnimateCard(true);
            content.MouseLeave += (_, _) => AnimateCard(false);
            badgeHost.MouseEnter += (_, _) => AnimateCard(true);
            badgeHost.MouseLeave += (_, _) => AnimateCard(false);
            lblBadge.MouseEnter += (_, _) => AnimateCard(true);
            lblBadge.MouseLeave += (_, _) => AnimateCard(false);
            lblTitle.MouseEnter += (_, _) => AnimateCard(true);
            lblTitle.MouseLeave += (_, _) => AnimateCard(false);
            lblDescription.MouseEnter += (_, _) => AnimateCard(true);
            lblDescription.MouseLeave += (_, _) => AnimateCard(false);
            lblOpenHint.MouseEnter += (_, _) => AnimateCard(true);
            lblOpenHint.MouseLeave += (_, _) => AnimateCard(false);

            // Clicks from every layer go to this one handler, so any point on the card opens its
            // center; onClick is null-checked before it runs.
            void OpenCard(object? sender, EventArgs e) => onClick?.Invoke();
            card.Click += OpenCard;
            surface.Click += OpenCard;
            content.Click += OpenCard;
            accent.Click += OpenCard;
            badgeHost.Click += OpenCard;
            lblBadge.Click += OpenCard;
            lblTitle.Click += OpenCard;
            lblDescription.Click += OpenCard;
            lblOpenHint.Click += OpenCard;

            // Docking is laid out in reverse order of addition. badgeHost, added last, takes the
            // top edge first, the title and description stack under it, and the hint, added first,
            // takes the bottom. Reordering these calls rearranges the card.
            badgeHost.Controls.Add(lblBadge);
            content.Controls.Add(lblOpenHint);
            content.Controls.Add(lblDescription);
            content.Controls.Add(lblTitle);
            content.Controls.Add(badgeHost);

            // The same rule applies here: accent, added after content, is docked to the top first,
            // and the Fill content takes the space below it.
            surface.Controls.Add(content);
            surface.Controls.Add(accent);
            card.Controls.Add(surface);
            // Registered for restyling by ApplyTheme; the same card is also returned so the
            // constructor can add it to cardHost.
            cards.Add(card);

            return card;
        }

        /// <summary>
        /// Gives every card the same width, derived from the client width. Usable width is the
        /// client width minus 96, but at least 780. Three columns are used from 1260 upward and two
        /// below that. After a 16-pixel margin is reserved for each column plus one, the rest is
        /// split evenly, with a floor of 300.
        /// </summary>
        private void AdjustCardWidths()
        {
            if (cardHost == null || cardHost.Controls.Count == 0)
            {
                return;
            }

            // The 780 floor keeps narrow windows at two columns of (780 − 48) / 2 = 366 pixels.
            var available = Math.Max(780, ClientSize.Width - 96);
            var columns = available >= 1260 ? 3 : 2;
            const int margin = 16;
            // Example: a 1000-pixel client gives available 904, 2 columns and (904 − 48) / 2 =
            // 428; at 1400, available 1304 gives 3 columns and (1304 − 64) / 3 = 413 by integer
            // division.
            var width = Math.Max(300, (available - ((columns + 1) * margin)) / columns);

            // Only the width changes; the height stays at the 192 set when the card was built.
            foreach (Control child in cardHost.Controls)
            {
                child.Width = width;
            }
        }

        /// <summary>
        /// Shows a modal dialog with a subtitle, a two-column grid of action buttons and a close
        /// button. Each button runs its SettingsAction.Handler while the dialog stays open, so
        /// handlers report their own results. The using declaration disposes the dialog once
        /// ShowDialog returns.
        /// </summary>
        private void ShowActionCenter(string title, string subtitle, params SettingsAction[] actions)
        {
            using var dialog = new Form();
            // Rows needed at two buttons per row, rounded up: 6 actions give (6 + 1) / 2 = 3, 3
            // actions give 2, and an empty set still reserves 1.
            var rowCount = Math.Max(1, ((actions?.Length ?? 0) + 1) / 2);

            dialog.Text = title;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Width = 760;
            // Height starts at 230, grows 96 pixels per row and is held between 420 and 560. Three
            // rows give 518, one row gives 326 and is raised to 420, and four rows would give 614
            // and be capped at 560, where the grid's AutoScroll takes over.
            dialog.Height = Math.Max(420, Math.Min(560, 230 + (rowCount * 96)));
            dialog.MinimumSize = new Size(640, 420);
            dialog.MaximumSize = new Size(980, 680);
            dialog.Font = Font;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12)
            };
            // Header and footer size to their content; the middle row takes all remaining height
            // for the action grid.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = 42,
                Text = subtitle,
                ForeColor = Color.FromArgb(65, 65, 65),
                Font = new Font("Segoe UI", 10f, FontStyle.Regular)
            };

            var actionGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoScroll = true,
                Padding = new Padding(2)
            };
            actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            // Buttons fill the left column and then the right. A new 92-pixel row is appended each
            // time the column returns to 0, so the grid's row count grows with the buttons rather
            // than being set up front.
            int row = 0, col = 0;
            foreach (var action in actions)
            {
                if (col == 0)
                {
                    actionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
                    actionGrid.RowCount++;
                }

                // Title and description share the button text, separated by a blank line and
                // aligned top-left.
                var btn = new Button
                {
                    Dock = DockStyle.Fill,
                    Text = $"{action.Title}\n\n{action.Description}",
                    TextAlign = ContentAlignment.TopLeft,
                    Padding = new Padding(10),
                    Margin = new Padding(8),
                    FlatStyle = FlatStyle.Flat
                };
                // Each foreach iteration has its own loop variable in C#, so each button's lambda
                // calls its own action.
                btn.Click += (_, _) => action.Handler?.Invoke();

                actionGrid.Controls.Add(btn, col, row);
                col++;
                if (col >= 2)
                {
                    col = 0;
                    row++;
                }
            }

            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 42,
                Padding = new Padding(0, 6, 0, 0)
            };

            var closeBtn = new Button
            {
                Text = "Kapat",
                Width = 110,
                Height = 32
            };
            closeBtn.Click += (_, _) => dialog.Close();
            footer.Controls.Add(closeBtn);

            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(actionGrid, 0, 1);
            layout.Controls.Add(footer, 0, 2);

            dialog.Controls.Add(layout);
            // Themed after everything is added, so the recursive pass reaches the header, the grid
            // buttons and the footer.
            ApplyThemeToDialog(dialog);
            // Owned by this form, which is what CenterParent centres the dialog over.
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Export and import, plus two folder shortcuts: the executable's base directory and the
        /// backups path from DataService.
        /// </summary>
        private void OpenBackupCenter()
        {
            ShowActionCenter(
                "Veri Merkezi",
                "Yedekleme ve geri yükleme işlemlerini buradan yönetin.",
                new SettingsAction { Title = "Tüm Verileri Dışa Aktar", Description = "Mevcut verileri tek bir JSON dosyasına kaydeder.", Handler = KaydetVerileri },
                new SettingsAction { Title = "Yedekten Geri Yükle", Description = "Kaydedilmiş JSON dosyasını sisteme geri yükler.", Handler = YukleVerileri },
                new SettingsAction { Title = "Uygulama Veri Klasörünü Aç", Description = "Çalışan veri dosyalarının bulunduğu klasörü açar.", Handler = () => OpenFolderSafe(AppDomain.CurrentDomain.BaseDirectory) },
                new SettingsAction { Title = "Yedekler Klasörünü Aç", Description = "Otomatik yedeklerin saklandığı klasörü açar.", Handler = () => OpenFolderSafe(dataService.GetBackupsPath()) }
            );
        }

        /// <summary>
        /// Actions backed by ImprovementSuiteService for role display, draft history and
        /// publishing, undo, backup checking and audit listing; each handler reports its outcome in
        /// a message box.
        /// </summary>
        private void OpenOperationalCenter()
        {
            ShowActionCenter(
                "Operasyon Merkezi",
                "Faz 1-3 yönetim işlemleri tek ekranda.",
                new SettingsAction
                {
                    Title = "Aktif Rolü Göster",
                    Description = "Mevcut kullanıcı rol seviyesini görüntüler.",
                    Handler = () =>
                    {
                        MessageBox.Show("Aktif rol: " + improvementService.GetRoleDisplayName(), "Rol", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                },
                new SettingsAction
                {
                    Title = "Öğrenci Draft Geçmişi",
                    Description = "Kaydedilen öğrenci taslak revizyonlarını listeler.",
                    Handler = () =>
                    {
                        ShowLines("Öğrenci Draft Revizyonları", improvementService.ListDraftRevisions("ogrenci_form"));
                    }
                },
                new SettingsAction
                {
                    Title = "Draftı Canlıya Al",
                    Description = "Son öğrenci draftını ogrenciler.json dosyasına uygular.",
                    Handler = () =>
                    {
                        // Success comes back as the return value, and restored is filled with the
                        // text shown to the user; a false result is reported as no draft to
                        // publish.
                        if (improvementService.PublishLatestDraft("ogrenci_form", "ogrenciler.json", out var restored))
                        {
                            MessageBox.Show("Draft canlıya alındı: " + restored, "Operasyon", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show("Yayınlanacak draft bulunamadı.", "Operasyon", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                },
                new SettingsAction
                {
                    Title = "Global Undo (Öğrenci)",
                    Description = "Öğrenci verisi için son undo snapshotını geri alır.",
                    Handler = () =>
                    {
                        // On success, the undo payload is written over ogrenciler.json through
                        // DataService's atomic write with backupBeforeOverwrite enabled; a false
                        // result is reported as an empty undo queue.
                        if (improvementService.TryUndo("ogrenciler", out var payload, out var reason))
                        {
                            var path = dataService.GetDataPath("ogrenciler.json");
                            dataService.WriteFileAtomic(path, payload, backupBeforeOverwrite: true);
                            MessageBox.Show("Undo uygulandı: " + reason, "Operasyon", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show("Undo kuyruğu boş.", "Operasyon", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                },
                new SettingsAction
                {
                    Title = "Yedek Doğrula",
                    Description = "Seçilen yedek dosyasının SHA256 özetini üretir.",
                    Handler = () =>
                    {
                        // The filter offers .json, .bak or any file. ValidateBackupFile decides
                        // the result, and only the message-box icon depends on it; the message is
                        // shown either way.
                        using var dialog = new OpenFileDialog
                        {
                            Filter = "Yedek Dosyası|*.json;*.bak;*.*",
                            Title = "Yedek Dosyası Seç"
                        };
                        // Cancelling the picker ends the handler before any file is read.
                        if (dialog.ShowDialog() != DialogResult.OK) return;
                        if (improvementService.ValidateBackupFile(dialog.FileName, out var message))
                        {
                            MessageBox.Show(message, "Yedek Doğrulama", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show(message, "Yedek Doğrulama", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                },
                new SettingsAction
                {
                    Title = "Audit Son 200",
                    Description = "Son işlem kayıtlarını özet bir pencerede gösterir.",
                    Handler = () =>
                    {
                        // Loads the 200 most recent audit lines into the read-only text viewer.
                        ShowLines("Audit Son 200", improvementService.ReadAuditLines(200));
                    }
                }
            );
        }

        /// <summary>
        /// Each action opens its form modally over this one and disposes it once closed.
        /// </summary>
        private void OpenDataHealthCenter()
        {
            ShowActionCenter(
                "Veri Sağlığı",
                "Veri tutarlılığı ve test işlemlerini aynı yerden çalıştırın.",
                new SettingsAction
                {
                    Title = "Veri Tutarlılığı Kontrolü",
                    Description = "Kayıtlar arası bağlantı ve bütünlük kontrollerini açar.",
                    Handler = () =>
                    {
                        using var form = new VeriKontrolForm();
                        form.ShowDialog(this);
                    }
                },
                new SettingsAction
                {
                    Title = "Veri Testlerini Çalıştır",
                    Description = "Veri seti üzerinde test ekranını açar.",
                    Handler = () =>
                    {
                        using var form = new TestForm();
                        form.ShowDialog(this);
                    }
                }
            );
        }

        /// <summary>
        /// Each of these three actions saves the setting and reapplies the theme right away.
        /// </summary>
        private void OpenAppearanceCenter()
        {
            ShowActionCenter(
                "Görünüm ve Tema",
                "Tek kart içinde tema rengi, koyu mod ve sıfırlama işlemleri.",
                new SettingsAction { Title = "Tema Rengini Değiştir", Description = "Arka plan temasını renk seçici ile günceller.", Handler = TemaDegistir },
                new SettingsAction { Title = "Koyu Mod Aç/Kapat", Description = "Koyu modu anında etkinleştirir veya devre dışı bırakır.", Handler = ToggleDarkMode },
                new SettingsAction { Title = "Varsayılan Temaya Dön", Description = "Tema renklerini varsayılana çeker.", Handler = VarsayilanTema }
            );
        }

        /// <summary>
        /// The two step actions are clamped inside AdjustGlobalFontSize; the reset writes the
        /// values named in its description.
        /// </summary>
        private void OpenTypographyCenter()
        {
            ShowActionCenter(
                "Yazı ve Ölçek",
                "Yazı tipi ekranı ve hızlı tipografi işlemleri.",
                new SettingsAction { Title = "Yazı Tipi Ekranını Aç", Description = "Aile, boyut ve stil seçeneklerini ayrıntılı düzenler.", Handler = YaziTipiAyarlari },
                new SettingsAction { Title = "Yazıyı Bir Kademe Büyüt", Description = "Uygulama genel yazı boyutunu +1 artırır.", Handler = () => AdjustGlobalFontSize(1) },
                new SettingsAction { Title = "Yazıyı Bir Kademe Küçült", Description = "Uygulama genel yazı boyutunu -1 azaltır.", Handler = () => AdjustGlobalFontSize(-1) },
                new SettingsAction { Title = "Tipografiyi Varsayılan Yap", Description = "Segoe UI 11 ve normal stile döner.", Handler = ResetTypography }
            );
        }

        private void OpenLicenseUpdateCenter()
        {
            ShowActionCenter(
                "Lisans ve Güncelleme",
                "Sistem yönetimi işlemleri.",
                new SettingsAction
                {
                    Title = "Güncellemeleri Kontrol Et",
                    Description = "Güncelleme yönetim ekranını açar.",
                    Handler = () =>
                    {
                        using var form = new GuncellemeForm();
                        form.ShowDialog(this);
                    }
                },
                new SettingsAction
                {
                    Title = "Lisans Bilgilerini Yönet",
                    Description = "Lisans anahtarı giriş ekranını açar.",
                    Handler = () =>
                    {
                        using var form = new LisansForm(false);
                        form.ShowDialog(this);
                    }
                }
            );
        }

        /// <summary>
        /// Builds a text report bundle or opens the folder where such bundles are kept.
        /// </summary>
        private void OpenReportingCenter()
        {
            ShowActionCenter(
                "Raporlama Merkezi",
                "Faz 4 raporlama ve dışa aktarma standardizasyonu.",
                new SettingsAction
                {
                    Title = "Standart Rapor Paketi Üret",
                    Description = "Audit ve health check içeren txt rapor paketi oluşturur.",
                    Handler = () =>
                    {
                        // The report lists the health-check output first and then the 50 most
                        // recent audit lines; the path returned by CreateStandardReportBundle is
                        // shown to the user.
                        var lines = new List<string>();
                        lines.AddRange(improvementService.RunCoreHealthChecks());
                        lines.AddRange(improvementService.ReadAuditLines(50));
                        var path = improvementService.CreateStandardReportBundle("GenelRapor", "Ayarlar", lines);
                        MessageBox.Show("Rapor üretildi:\n" + path, "Rapor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                },
                new SettingsAction
                {
                    Title = "Rapor Klasörünü Aç",
                    Description = "Standart rapor paketlerinin kaydedildiği klasörü açar.",
                    Handler = () =>
                    {
                        // The reports folder is a "reports" subfolder beside appsettings.json, or
                        // under the base directory when that path has no directory part. If it
                        // does not exist yet, OpenFolderSafe shows the not-found message.
                        var baseFolder = Path.GetDirectoryName(dataService.GetDataPath("appsettings.json")) ?? AppDomain.CurrentDomain.BaseDirectory;
                        OpenFolderSafe(Path.Combine(baseFolder, "reports"));
                    }
                }
            );
        }

        private void OpenPerformanceCenter()
        {
            ShowActionCenter(
                "Performans Merkezi",
                "Faz 5 metrik ve optimizasyon yönetimi.",
                new SettingsAction
                {
                    Title = "Performans Özeti",
                    Description = "Ortalama, P95, maksimum süre ve sıcak operasyonu gösterir.",
                    Handler = () =>
                    {
                        MessageBox.Show(improvementService.BuildPerformanceSummary(), "Performans Özeti", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                },
                new SettingsAction
                {
                    Title = "Operasyon Dashboard",
                    Description = "Audit, health ve performans verisini tek özet satırda sunar.",
                    Handler = () =>
                    {
                        MessageBox.Show(improvementService.BuildOperationalDashboard(), "Operasyon Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                },
                new SettingsAction
                {
                    Title = "Metrik Son 200",
                    Description = "Kaydedilen performans metrik satırlarını listeler.",
                    Handler = () =>
                    {
                        ShowLines("Performans Metrikleri", improvementService.ReadPerformanceMetrics(200));
                    }
                },
                new SettingsAction
                {
                    Title = "Büyük Veri Optimizasyonu",
                    Description = "Büyük veri optimizasyon bayrağını aç/kapatır.",
                    Handler = () =>
                    {
                        // Flips the flag on the AppSettings object and assigns it back through the
                        // DataService setter; the message reflects the new value.
                        var s = dataService.AppSettings;
                        s.EnableLargeDataOptimizations = !s.EnableLargeDataOptimizations;
                        dataService.AppSettings = s;
                        MessageBox.Show(s.EnableLargeDataOptimizations ? "Büyük veri optimizasyonu aktif." : "Büyük veri optimizasyonu kapalı.", "Performans", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            );
        }

        private void OpenAccessibilityOpsCenter()
        {
            ShowActionCenter(
                "Erişilebilirlik ve Onboarding",
                "Faz 6 kullanıcı deneyimi ve operasyonel erişilebilirlik ayarları.",
                new SettingsAction
                {
                    Title = "Erişilebilirlik Kontrol Listesi",
                    Description = "Kontrast, kısayol yardımı ve hareket azaltma durumlarını listeler.",
                    Handler = () =>
                    {
                        ShowLines("Erişilebilirlik", improvementService.BuildAccessibilityChecklist());
                    }
                },
                new SettingsAction
                {
                    Title = "Onboarding Sıfırla",
                    Description = "İlk kullanım koçunu yeniden gösterilecek duruma alır.",
                    Handler = () =>
                    {
                        // Resetting means deleting the onboarding state file. When the file is
                        // already absent nothing is deleted and the same confirmation is shown.
                        var path = dataService.GetDataPath("onboarding_state.json");
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        MessageBox.Show("Onboarding durumu sıfırlandı.", "Onboarding", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                },
                new SettingsAction
                {
                    Title = "Onboarding Aç/Kapat",
                    Description = "Ana ekranda onboarding koçu gösterimini değiştirir.",
                    Handler = () =>
                    {
                        // Same read, flip and assign-back pattern as the other toggles, applied to
                        // the onboarding coach flag.
                        var s = dataService.AppSettings;
                        s.EnableOnboardingCoach = !s.EnableOnboardingCoach;
                        dataService.AppSettings = s;
                        MessageBox.Show(s.EnableOnboardingCoach ? "Onboarding koçu aktif." : "Onboarding koçu kapalı.", "Onboarding", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                },
                new SettingsAction
                {
                    Title = "Operasyon Dashboard Aç/Kapat",
                    Description = "Operasyon dashboard özelliğini etkinleştirir/devre dışı bırakır.",
                    Handler = () =>
                    {
                        // Same toggle pattern for the operational dashboard flag.
                        var s = dataService.AppSettings;
                        s.EnableOperationalDashboard = !s.EnableOperationalDashboard;
                        dataService.AppSettings = s;
                        MessageBox.Show(s.EnableOperationalDashboard ? "Operasyon dashboard aktif." : "Operasyon dashboard kapalı.", "Dashboard", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            );
        }

        private void OpenAboutSupportCenter()
        {
            ShowActionCenter(
                "Hakkında ve Destek",
                "Bilgi, sürüm ve destek işlemleri.",
                new SettingsAction
                {
                    Title = "Hakkında Ekranı",
                    Description = "Uygulama hakkında genel bilgilere ulaşın.",
                    Handler = () =>
                    {
                        using var about = new HakkindaForm();
                        about.ShowDialog(this);
                    }
                },
                new SettingsAction
                {
                    Title = "Uygulama Klasörünü Aç",
                    Description = "Program dosyalarının bulunduğu klasörü açar.",
                    Handler = () =>
                    {
                        OpenFolderSafe(AppDomain.CurrentDomain.BaseDirectory);
                    }
                },
                new SettingsAction
                {
                    Title = "Sürüm Bilgisini Göster",
                    Description = "Çalışan sürüm numarasını görüntüler.",
                    Handler = () =>
                    {
                        // Application.ProductVersion is read from the running application's
                        // version information.
                        MessageBox.Show($"Sürüm: {Application.ProductVersion}", "Sürüm Bilgisi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            );
        }

        /// <summary>
        /// Opens a folder in the system shell. A blank or nonexistent path gets a not-found
        /// message, so Process.Start is reached only for an existing directory. Any start failure
        /// is shown with its message instead of propagating to the caller.
        /// </summary>
        private void OpenFolderSafe(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                MessageBox.Show("Klasör bulunamadı.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // UseShellExecute must be true for a directory path to open in the shell; with it
                // false, Process.Start would try to run the path as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Klasör açılamadı: " + ex.Message, "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows text lines in a read-only, monospaced, scrollable box, one entry per line; a null
        /// sequence shows an empty box.
        /// </summary>
        private void ShowLines(string title, IEnumerable<string> lines)
        {
            using var dialog = new Form
            {
                Text = title,
                Width = 900,
                Height = 620,
                StartPosition = FormStartPosition.CenterParent
            };

            var tb = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Both,
                ReadOnly = true,
                Font = new Font("Consolas", 9.6f),
                Text = string.Join(Environment.NewLine, lines ?? new List<string>())
            };

            dialog.Controls.Add(tb);
            ApplyThemeToDialog(dialog);
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Adds delta to the stored size, clamped to 8–24, and saves it. It then rebuilds this
        /// form's font and asks the main window to reapply its theme.
        /// </summary>
        private void AdjustGlobalFontSize(float delta)
        {
            var settings = dataService.AppSettings;
            // Example: at 24, +1 stays 24; at 8.5, −1 gives 7.5, which is raised to 8.
            settings.FontSize = Math.Max(8, Math.Min(24, settings.FontSize + delta));
            dataService.AppSettings = settings;
            Font = new Font(settings.FontFamily, settings.FontSize, settings.GetFontStyle());
            // Only the first open AnaForm is refreshed, and nothing happens when none is open.
            Application.OpenForms.OfType<AnaForm>().FirstOrDefault()?.ApplyTheme(settings.GetThemeBackColor());
            MessageBox.Show($"Yeni yazı boyutu: {settings.FontSize:0.0}", "Tipografi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes Segoe UI, size 11 and regular style, saves them, then refreshes this form and the
        /// main window the same way AdjustGlobalFontSize does.
        /// </summary>
        private void ResetTypography()
        {
            var settings = dataService.AppSettings;
            settings.FontFamily = "Segoe UI";
            settings.FontSize = 11;
            settings.SetFontStyle(FontStyle.Regular);
            dataService.AppSettings = settings;
            Font = new Font(settings.FontFamily, settings.FontSize, settings.GetFontStyle());
            Application.OpenForms.OfType<AnaForm>().FirstOrDefault()?.ApplyTheme(settings.GetThemeBackColor());
            MessageBox.Show("Yazı ayarları varsayılana döndü.", "Tipografi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The picker opens on the current background. On OK the colour is stored before ApplyTheme
        /// runs, so dialogs opened later, which read the stored colour, match the form.
        /// </summary>
        private void TemaDegistir()
        {
            using var colorDialog = new ColorDialog
            {
                FullOpen = true,
                Color = this.BackColor
            };

            if (colorDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            var settings = dataService.AppSettings;
            settings.SetThemeBackColor(colorDialog.Color);
            dataService.AppSettings = settings;
            ApplyTheme(colorDialog.Color);
        }

        /// <summary>
        /// Turns dark mode off as well as setting the fixed soft-blue background, so StyleCard and
        /// the button styling return to their light colours.
        /// </summary>
        private void VarsayilanTema()
        {
            var softBlue = Color.FromArgb(225, 235, 250);
            var settings = dataService.AppSettings;
            settings.UseDarkMode = false;
            settings.SetThemeBackColor(softBlue);
            dataService.AppSettings = settings;
            ApplyTheme(softBlue);
        }

        /// <summary>
        /// Flips dark mode, saves it and reapplies the theme with the colour GetThemeBackColor
        /// returns after the change. Cards, buttons and dialogs all read UseDarkMode when they are
        /// styled.
        /// </summary>
        private void ToggleDarkMode()
        {
            var settings = dataService.AppSettings;
            settings.UseDarkMode = !settings.UseDarkMode;
            dataService.AppSettings = settings;
            ApplyTheme(settings.GetThemeBackColor());
            MessageBox.Show(settings.UseDarkMode ? "Koyu mod aktif edildi." : "Koyu mod kapatıldı.", "Tema", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void YaziTipiAyarlari()
        {
            using var fontForm = new FontAyarlariForm();
            fontForm.ShowDialog(this);
        }

        /// <summary>
        /// Export: once the user picks a path, it collects all data, wraps it in the signed
        /// envelope and writes the indented envelope JSON with WriteFileAtomic. Cancelling writes
        /// nothing.
        /// </summary>
        private void KaydetVerileri()
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "JSON Dosyası|*.json",
                Title = "Verileri Kaydet",
                FileName = "okul_veri.json"
            };

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The same collection helper the main window uses for snapshots.
            var payload = CollectAllData(dataService);

            var secureEnvelope = BuildSecureExportEnvelope(payload);
            var json = JsonSerializer.Serialize(secureEnvelope, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            dataService.WriteFileAtomic(dialog.FileName, json, false);
            MessageBox.Show("Veriler başarıyla kaydedildi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Import: checks extension and size before reading, parses with TryParseImportedData, then
        /// replaces all service data through ApplyAllData. Afterwards it reapplies the theme from
        /// the imported settings and refreshes the host window's panel. Each rejection shows a
        /// message and returns before any data changes.
        /// </summary>
        private void YukleVerileri()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "JSON Dosyası|*.json",
                Title = "Verileri Yükle"
            };

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            // The extension is checked independently of the dialog filter, ignoring case, so
            // ".JSON" passes and anything else is refused.
            var extension = Path.GetExtension(dialog.FileName);
            if (!string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Sadece JSON uzantılı dosyalar yüklenebilir.", "Güvenlik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!SecurityService.IsSafeFileSize(dialog.FileName, MaxImportFileBytes))
            {
                MessageBox.Show("Dosya boyutu güvenlik sınırını aşıyor veya dosya okunamıyor.", "Güvenlik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            TumVeriler? data = null;
            // A parse failure with its own message returns inside the try. An exception while
            // reading leaves data null and is reported below with the generic read error.
            try
            {
                var raw = File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8);
                if (!TryParseImportedData(raw, out data, out var parseError))
                {
                    MessageBox.Show(parseError, "Güvenlik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch
            {
                data = null;
            }

            if (data == null)
            {
                MessageBox.Show("Veri dosyası okunamadı!", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Replaces the service's collections; sections missing from the file become empty
            // lists, as ApplyAllData shows.
            ApplyAllData(dataService, data);

            MessageBox.Show("Veriler başarıyla yüklendi.", "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The theme is reapplied after loading because the imported AppSettings may carry a
            // different colour or dark-mode flag.
            ApplyTheme(dataService.AppSettings.GetThemeBackColor());
            // The panel is refreshed only when this form is hosted inside an AnaForm.
            if (ParentForm is AnaForm anaForm)
            {
                anaForm.RefreshCurrentPanel();
            }
        }

        /// <summary>All data as one export, also used for snapshots by the main window.</summary>
        internal static TumVeriler CollectAllData(DataService dataService)
        {
            // Each member takes the matching DataService property at the moment of the call.
            return new TumVeriler
            {
                Teachers = dataService.Teachers,
                Classes = dataService.Classes,
                Lessons = dataService.Lessons,
                Students = dataService.Students,
                Duties = dataService.Duties,
                SchoolInfo = dataService.SchoolInfo,
                AppSettings = dataService.AppSettings
            };
        }

        /// <summary>
        /// Replaces the service's data from an imported set. A missing list becomes an empty one,
        /// so a file without Teachers clears the teachers, while a null SchoolInfo or AppSettings
        /// leaves the current value in place.
        /// </summary>
        internal static void ApplyAllData(DataService dataService, TumVeriler data)
        {
            dataService.Teachers = data.Teachers ?? new List<Teacher>();
            dataService.Classes = data.Classes ?? new List<ClassRoom>();
            dataService.Lessons = data.Lessons ?? new List<Lesson>();
            dataService.Students = data.Students ?? new List<Student>();
            dataService.Duties = data.Duties ?? new List<DutySchedule>();
            if (data.SchoolInfo != null) dataService.SchoolInfo = data.SchoolInfo;
            if (data.AppSettings != null) dataService.AppSettings = data.AppSettings;
        }

        /// <summary>
        /// Wraps the data for export. The TumVeriler JSON is encoded as UTF-8 and then Base64, so
        /// the signed text is exactly the stored string. The HMAC input joins the creation time's
        /// ticks and that Base64 text with a colon, as "&lt;ticks&gt;:&lt;base64&gt;", so altering
        /// either the time or the payload breaks verification.
        /// </summary>
        private static SecureExportEnvelope BuildSecureExportEnvelope(TumVeriler data)
        {
            var payloadRaw = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            var payloadBase64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(payloadRaw));
            // Import rebuilds the signed text from the deserialized CreatedAtUtc's Ticks, so the
            // value must survive the JSON round trip at full tick precision, which
            // System.Text.Json's ISO 8601 date format keeps.
            var createdAt = DateTime.UtcNow;
            var signedText = $"{createdAt.Ticks}:{payloadBase64}";

            return new SecureExportEnvelope
            {
                Version = SecureExportVersion,
                CreatedAtUtc = createdAt,
                PayloadBase64 = payloadBase64,
                IntegrityHmac = SecurityService.ComputeHmacSha256(signedText, ExportIntegritySecret)
            };
        }

        /// <summary>
        /// Tries the signed envelope first and plain TumVeriler JSON second. An envelope is used
        /// only with Version at least SecureExportVersion and a non-blank payload and HMAC. In that
        /// case a mismatched HMAC rejects the file outright, without trying the plain format. Any
        /// other envelope result, or any exception in that branch, falls through to the plain
        /// parse.
        /// </summary>
        private static bool TryParseImportedData(string? rawJson, out TumVeriler? data, out string errorMessage)
        {
            // Defaults are set first so every false return carries a message; blank input is
            // rejected before any parsing.
            data = null;
            errorMessage = "Veri dosyası okunamadı.";
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                errorMessage = "Dosya içeriği boş.";
                return false;
            }

            try
            {
                // A plain export also deserializes here, since unknown properties are ignored by
                // default; it yields Version 0 and null fields and so moves on to the plain parse.
                var envelope = JsonSerializer.Deserialize<SecureExportEnvelope>(rawJson);
                if (envelope != null && envelope.Version >= SecureExportVersion
                    && !string.IsNullOrWhiteSpace(envelope.PayloadBase64)
                    && !string.IsNullOrWhiteSpace(envelope.IntegrityHmac))
                {
                    var signedText = $"{envelope.CreatedAtUtc.Ticks}:{envelope.PayloadBase64}";
                    var expected = SecurityService.ComputeHmacSha256(signedText, ExportIntegritySecret);
                    if (!SecurityService.FixedTimeEquals(expected, envelope.IntegrityHmac))
                    {
                        errorMessage = "Dosya bütünlük doğrulamasından geçemedi. Dosya bozulmuş veya değiştirilmiş olabilir.";
                        return false;
                    }

                    // Decoding happens only after the HMAC matches. A malformed Base64 string
                    // throws and is caught, which sends the raw text on to the plain parse.
                    var decodedBytes = Convert.FromBase64String(envelope.PayloadBase64);
                    var decodedRaw = System.Text.Encoding.UTF8.GetString(decodedBytes);
                    // A JSON null literal gives null here and is reported as an unreadable secure
                    // payload.
                    data = JsonSerializer.Deserialize<TumVeriler>(decodedRaw);
                    if (data == null)
                    {
                        errorMessage = "Güvenli paket içeriği çözümlenemedi.";
                        return false;
                    }

                    return true;
                }
            }
            catch
            {
                // Eski format dosyalara fallback
            }

            try
            {
                // Reached for files without a usable envelope. A null literal gets the old-format
                // message; malformed JSON throws and gets the invalid-format message.
                data = JsonSerializer.Deserialize<TumVeriler>(rawJson);
                if (data == null)
                {
                    errorMessage = "Eski format dosya çözümlenemedi.";
                    return false;
                }

                return true;
            }
            catch
            {
                errorMessage = "Dosya JSON formatı geçersiz.";
                return false;
            }
        }

        /// <summary>
        /// Paints this form and every nested control with the base colour and the theme text
        /// colour, then lets StyleCard overwrite the card colours. The order matters, because the
        /// recursive pass alone leaves the cards flat in the base colour. Finally the host AnaForm,
        /// if any, receives the same colour.
        /// </summary>
        private void ApplyTheme(Color baseColor)
        {
            BackColor = baseColor;

            var settings = dataService.AppSettings;
            var textColor = settings.GetThemeForeColor();

            foreach (Control control in Controls)
            {
                ApplyControlTheme(control, baseColor, textColor);
            }

            foreach (var card in cards)
            {
                StyleCard(card, settings);
            }

            (ParentForm as AnaForm)?.ApplyTheme(baseColor);
        }

        /// <summary>
        /// Recolours one card for light or dark mode by walking its controls and matching their Tag
        /// values. The outer card gets its border colour before the walk, and the walk skips it so
        /// that colour stays. Untagged panels such as content become transparent, and the title,
        /// whose tag is not matched, takes the theme text colour.
        /// </summary>
        private void StyleCard(Panel? card, AppSettings settings)
        {
            if (card == null) return;
            var dark = settings.UseDarkMode;

            void ApplyCardTheme(Control control)
            {
                if (control is Panel panelControl)
                {
                    if (Equals(panelControl.Tag, "CardSurface"))
                    {
                        panelControl.BackColor = dark ? Color.FromArgb(37, 43, 53) : Color.FromArgb(241, 248, 255);
                    }
                    else if (Equals(panelControl.Tag, "CardAccent"))
                    {
                        panelControl.BackColor = dark ? Color.FromArgb(71, 137, 204) : Color.FromArgb(58, 136, 214);
                    }
                    else if (Equals(panelControl.Tag, "CardBadgeHost"))
                    {
                        panelControl.BackColor = Color.Transparent;
                    }
                    else if (panelControl != card)
                    {
                        panelControl.BackColor = Color.Transparent;
                    }
                }
                else if (control is Label labelControl)
                {
                    if (Equals(labelControl.Tag, "CardDescription"))
                    {
                        labelControl.ForeColor = dark ? Color.FromArgb(208, 219, 236) : Color.FromArgb(70, 70, 70);
                    }
                    else if (Equals(labelControl.Tag, "CardHint"))
                    {
                        labelControl.ForeColor = dark ? Color.FromArgb(125, 193, 255) : Color.FromArgb(35, 102, 176);
                    }
                    else if (Equals(labelControl.Tag, "CardBadge"))
                    {
                        labelControl.ForeColor = dark ? Color.FromArgb(145, 201, 255) : Color.FromArgb(40, 90, 150);
                        labelControl.BackColor = dark ? Color.FromArgb(54, 66, 82) : Color.FromArgb(227, 238, 250);
                    }
                    else
                    {
                        labelControl.ForeColor = settings.GetThemeForeColor();
                    }
                }

                // Recursion reaches the labels nested in content and badgeHost as well as the
                // panels.
                foreach (Control child in control.Controls)
                {
                    ApplyCardTheme(child);
                }
            }

            card.BackColor = dark ? Color.FromArgb(66, 78, 94) : Color.FromArgb(160, 198, 232);
            card.ForeColor = settings.GetThemeForeColor();
            ApplyCardTheme(card);
        }

        /// <summary>
        /// Uses the stored theme colours rather than this form's current BackColor, then themes
        /// every nested control; a null dialog is ignored.
        /// </summary>
        private void ApplyThemeToDialog(Form? dialog)
        {
            if (dialog == null)
            {
                return;
            }

            var settings = dataService.AppSettings;
            var backColor = settings.GetThemeBackColor();
            var foreColor = settings.GetThemeForeColor();
            dialog.BackColor = backColor;
            dialog.ForeColor = foreColor;

            foreach (Control control in dialog.Controls)
            {
                ApplyControlTheme(control, backColor, foreColor);
            }
        }

        /// <summary>
        /// Recursive theming. Flow panels turn transparent so the parent's colour shows through.
        /// Buttons get fixed flat colours and a matching border for dark or light mode. All other
        /// controls take the given colours. Children are visited after their parent, so the same
        /// rules apply at every depth.
        /// </summary>
        private void ApplyControlTheme(Control? control, Color backColor, Color foreColor)
        {
            if (control == null)
            {
                return;
            }

            if (control is FlowLayoutPanel)
            {
                control.BackColor = Color.Transparent;
                control.ForeColor = foreColor;
            }
            else if (control is Button)
            {
                control.BackColor = dataService.AppSettings.UseDarkMode
                    ? Color.FromArgb(45, 45, 48)
                    : Color.FromArgb(245, 250, 255);
                control.ForeColor = foreColor;
                ((Button)control).FlatStyle = FlatStyle.Flat;
                ((Button)control).FlatAppearance.BorderColor = dataService.AppSettings.UseDarkMode
                    ? Color.FromArgb(88, 88, 88)
                    : Color.FromArgb(180, 210, 240);
            }
            else
            {
                control.BackColor = backColor;
                control.ForeColor = foreColor;
            }

            foreach (Control child in control.Controls)
            {
                ApplyControlTheme(child, backColor, foreColor);
            }
        }

        /// <summary>
        /// One button in ShowActionCenter: the title and description become its text, and Handler
        /// runs on click; a null Handler leaves the button doing nothing.
        /// </summary>
        private sealed class SettingsAction
        {
            public string Title { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public Action? Handler { get; set; }
        }

        /// <summary>
        /// Shape of both the plain export format and the signed payload. Every member is nullable
        /// so partial files still parse, and ApplyAllData decides what a missing member means.
        /// </summary>
        internal class TumVeriler
        {
            public List<Teacher>? Teachers { get; set; }
            public List<ClassRoom>? Classes { get; set; }
            public List<Lesson>? Lessons { get; set; }
            public List<Student>? Students { get; set; }
            public List<DutySchedule>? Duties { get; set; }
            public SchoolInfo? SchoolInfo { get; set; }
            public AppSettings? AppSettings { get; set; }
        }

        /// <summary>
        /// Signed wrapper written by BuildSecureExportEnvelope: PayloadBase64 carries the
        /// TumVeriler JSON, and IntegrityHmac holds the HMAC over CreatedAtUtc's ticks and that
        /// payload.
        /// </summary>
        private sealed class SecureExportEnvelope
        {
            public int Version { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public string? PayloadBase64 { get; set; }
            public string? IntegrityHmac { get; set; }
        }
    }
}

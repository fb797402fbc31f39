/*
 * Update dialog that runs three steps in order, check, download and install, each through the
 * cloud service and each gated by state kept from the step before. lastCheck holds only a
 * successful check that found an update, downloadedPath only a successful download, and SetBusy
 * enables Download and Install from those two fields. Check and download are awaited from UI event
 * handlers, so their results update the labels directly after the await.
 */
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>Update check, download (the service checks hash and size) and installer launch.</summary>
    public class GuncellemeForm : Form
    {
        private readonly SolteVioCloudService cloudService = SolteVioCloudService.Instance;
        private readonly Label lblLatest = new() { AutoSize = true, Text = "-" };
        private readonly Label lblStatus = new() { AutoSize = true, Text = "Henüz denetlenmedi." };
        private readonly Label lblPath = new() { AutoSize = true, Text = "-" };
        private readonly TextBox txtNotes = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly Button btnCheck = new() { Text = "Güncellemeleri Denetle", Width = 190, Height = 32 };
        private readonly Button btnDownload = new() { Text = "İndir", Width = 110, Height = 32, Enabled = false };
        private readonly Button btnInstall = new() { Text = "Kur", Width = 110, Height = 32, Enabled = false };
        private SolteVioCloudService.UpdateCheckResult? lastCheck;
        private string? downloadedPath;

        public GuncellemeForm()
        {
            Text = "Güncelleme";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(640, 440);
            MinimumSize = new Size(520, 380);

            // Six rows, two columns: rows 0–4 pair a caption with a value, only row 4 (the release
            // notes) stretches to fill the height, and row 5 holds the buttons across both
            // columns.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (var i = 0; i < 6; i++)
            {
                layout.RowStyles.Add(i == 4 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            }

            AddRow(layout, 0, "Çalışan sürüm:", new Label { AutoSize = true, Text = Application.ProductVersion });
            AddRow(layout, 1, "Son sürüm:", lblLatest);
            AddRow(layout, 2, "Durum:", lblStatus);
            AddRow(layout, 3, "İndirilen dosya:", lblPath);
            AddRow(layout, 4, "Sürüm notları:", txtNotes);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "Kapat", Width = 110, Height = 32 };
            btnClose.Click += (_, _) => Close();
            // With RightToLeft flow the first control added sits at the right, so the buttons read
            // Check, Download, Install, Close from left to right.
            buttons.Controls.AddRange(new Control[] { btnClose, btnInstall, btnDownload, btnCheck });
            layout.Controls.Add(buttons, 0, 5);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);

            // SetBusy disables Check, Download and Install while a call is pending, so a second
            // click cannot start another run; Close stays enabled.
            btnCheck.Click += async (_, _) => await CheckAsync();
            btnDownload.Click += async (_, _) => await DownloadAsync();
            btnInstall.Click += (_, _) => Install();
        }

        private static void AddRow(TableLayoutPanel layout, int row, string caption, Control value)
        {
            layout.Controls.Add(new Label { AutoSize = true, Text = caption, Margin = new Padding(3, 6, 8, 6) }, 0, row);
            value.Margin = new Padding(3, 6, 3, 6);
            layout.Controls.Add(value, 1, row);
        }

        private async Task CheckAsync()
        {
            SetBusy(true, "Denetleniyor...");
            var result = await cloudService.CheckForUpdateAsync(Application.ProductVersion);
            // A failed check, or one with no update, clears lastCheck and so disables Download; an
            // earlier downloadedPath is kept, so Install stays available.
            lastCheck = result.Success && result.IsUpdateAvailable ? result : null;
            lblLatest.Text = string.IsNullOrWhiteSpace(result.LatestVersion) ? "-" : result.LatestVersion;
            txtNotes.Text = result.ReleaseNotes ?? string.Empty;
            // The buttons are re-enabled from the new state before the result message is shown.
            SetBusy(false, result.Message ?? string.Empty);
            MessageBox.Show(result.Message, "Güncelleme", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private async Task DownloadAsync()
        {
            // Returns when there is no usable check; the Download button is disabled in that state
            // as well.
            if (lastCheck == null)
            {
                return;
            }

            SetBusy(true, "İndiriliyor...");
            var result = await cloudService.DownloadUpdateInstallerAsync(lastCheck);
            // A failed download clears the path, which disables Install.
            downloadedPath = result.Success ? result.DownloadedPath : null;
            lblPath.Text = downloadedPath ?? "-";
            SetBusy(false, result.Message ?? string.Empty);
            MessageBox.Show(result.Message + (result.Success ? Environment.NewLine + result.DownloadedPath : string.Empty), "Güncelleme",
                MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // With AutoOpenDownloadedInstaller set, the installer starts right after a successful
            // download without a second click.
            if (result.Success && DataService.Instance.AppSettings.AutoOpenDownloadedInstaller)
            {
                Install();
            }
        }

        private void Install()
        {
            // A missing path is passed as an empty string; the service's message describes the
            // outcome and is also put in the status label.
            var started = cloudService.LaunchInstaller(downloadedPath ?? string.Empty, out var message);
            lblStatus.Text = message;
            MessageBox.Show(message, "Kurulum", MessageBoxButtons.OK, started ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void SetBusy(bool busy, string status)
        {
            lblStatus.Text = status;
            btnCheck.Enabled = !busy;
            // Download needs a successful check and Install a downloaded file; while busy all
            // three action buttons stay disabled.
            btnDownload.Enabled = !busy && lastCheck != null;
            btnInstall.Enabled = !busy && downloadedPath != null;
            UseWaitCursor = busy;
        }
    }
}

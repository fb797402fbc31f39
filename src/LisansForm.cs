using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>Licence activation and validation; only the vendor's server grants a licence.</summary>
    public class LisansForm : Form
    {
        private const string TokenFileName = "lisans.token";
        private readonly SolteVioCloudService cloudService = SolteVioCloudService.Instance;
        private readonly DataService dataService = DataService.Instance;
        private readonly TextBox txtKey = new() { Dock = DockStyle.Fill };
        private readonly Button btnActivate = new() { Text = "Etkinleştir", Width = 120, Height = 32 };
        private readonly Label lblState = new() { AutoSize = true, MaximumSize = new Size(440, 0), Text = "Kayıtlı lisans yok." };

        /// <param name="startup">True when shown at program start (no owner window), so it centres on the screen.</param>
        public LisansForm(bool startup)
        {
            Text = "Lisans";
            StartPosition = startup ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            Size = new Size(560, 180);
            MinimumSize = new Size(480, 180);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.Controls.Add(new Label { AutoSize = true, Text = "Lisans anahtarı:", Margin = new Padding(3, 8, 8, 6) }, 0, 0);
            layout.Controls.Add(txtKey, 1, 0);
            layout.Controls.Add(new Label { AutoSize = true, Text = "Lisans durumu:", Margin = new Padding(3, 8, 8, 6) }, 0, 1);
            lblState.Margin = new Padding(3, 8, 3, 6);
            layout.Controls.Add(lblState, 1, 1);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "Kapat", Width = 110, Height = 32 };
            btnClose.Click += (_, _) => Close();
            buttons.Controls.AddRange(new Control[] { btnClose, btnActivate });
            layout.Controls.Add(buttons, 0, 2);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);

            btnActivate.Click += async (_, _) => await ActivateAsync();
            Shown += async (_, _) => await ValidateStoredAsync();
        }

        private static string MachineHash => SecurityService.ComputeSha256(Environment.MachineName + "|" + Environment.UserName);

        private async Task ActivateAsync()
        {
            var key = txtKey.Text.Trim();
            if (key.Length == 0)
            {
                MessageBox.Show("Lisans anahtarını girin.", "Lisans", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnActivate.Enabled = false;
            lblState.Text = "Etkinleştiriliyor...";
            var result = await cloudService.ActivateLicenseAsync(key, MachineHash, Application.ProductVersion);
            btnActivate.Enabled = true;
            if (result.Success)
            {
                dataService.WriteFileAtomic(dataService.GetDataPath(TokenFileName), SecurityService.ProtectForCurrentUser(result.LicenseToken ?? string.Empty), false);
                lblState.Text = "Etkin" + (result.ExpiresUtc.HasValue ? " (bitiş: " + result.ExpiresUtc.Value.ToLocalTime().ToString("g") + ")" : string.Empty);
            }
            else
            {
                lblState.Text = "Etkin değil: " + result.Message;
            }

            MessageBox.Show(result.Message, "Lisans", MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private async Task ValidateStoredAsync()
        {
            var path = dataService.GetDataPath(TokenFileName);
            if (!File.Exists(path))
            {
                return;
            }

            if (!SecurityService.TryUnprotectForCurrentUser(File.ReadAllText(path), out var token) || token.Length == 0)
            {
                lblState.Text = "Kayıtlı lisans bu kullanıcı için okunamadı.";
                return;
            }

            lblState.Text = "Kayıtlı lisans doğrulanıyor...";
            var result = await cloudService.ValidateLicenseAsync(token, MachineHash, Application.ProductVersion);
            lblState.Text = (result.Success && result.IsValid ? "Geçerli" : "Doğrulanamadı") + ": " + result.Message
                + (result.ExpiresUtc.HasValue ? " (bitiş: " + result.ExpiresUtc.Value.ToLocalTime().ToString("g") + ")" : string.Empty);
        }
    }
}

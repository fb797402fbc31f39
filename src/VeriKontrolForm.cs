/*
 * Shows the record link problems found by ImprovementSuiteService, one list entry each, under a
 * count label coloured green or red. The constructor lays out the controls and runs RunChecks
 * once. The refresh button runs it again, which replaces the label text, its colour and every list
 * entry with the result of a new check.
 */
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>Lists the broken links between records (the checks live in ImprovementSuiteService).</summary>
    public class VeriKontrolForm : Form
    {
        private readonly Label lblCount;
        private readonly ListBox lstProblems;

        public VeriKontrolForm()
        {
            Text = "Veri Tutarlılığı Kontrolü";
            Width = 720;
            Height = 480;
            StartPosition = FormStartPosition.CenterParent;

            lblCount = new Label { Dock = DockStyle.Top, Height = 36, Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            lstProblems = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "Kapat", Width = 100, Height = 30, DialogResult = DialogResult.OK };
            var btnRefresh = new Button { Text = "Yeniden Kontrol Et", Width = 150, Height = 30 };
            btnRefresh.Click += (_, _) => RunChecks();
            buttons.Controls.AddRange(new Control[] { btnClose, btnRefresh });

            Controls.Add(lstProblems);
            Controls.Add(lblCount);
            Controls.Add(buttons);
            CancelButton = btnClose;
            RunChecks();
        }

        private void RunChecks()
        {
            var problems = ImprovementSuiteService.Instance.FindRecordLinkProblems();
            // An empty result gives a single all-clear sentence in green; otherwise the count
            // heads the list in red.
            lblCount.Text = problems.Count == 0 ? "Sorun bulunamadı: kayıtlar arası bağlantılar tutarlı." : $"{problems.Count} sorun bulundu:";
            lblCount.ForeColor = problems.Count == 0 ? Color.DarkGreen : Color.DarkRed;
            lstProblems.Items.Clear();
            // Each problem is added as it is, so the ListBox shows its ToString text.
            lstProblems.Items.AddRange(problems.Cast<object>().ToArray());
        }
    }
}

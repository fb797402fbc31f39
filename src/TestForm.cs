/*
 * Checks every lesson from DataService against its own weekly distribution and lists one row per
 * lesson. The constructor builds the controls and runs RunTests at once, so the list is filled
 * when the dialog opens. FixFailing resets each failing lesson to its default distribution, writes
 * the list back through DataService.Lessons and calls RunTests again so the rows and the summary
 * show the new state. Neither method keeps results between calls: each asks IsDistributionValid
 * afresh.
 */
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>Checks each lesson's weekly distribution and offers the default one for the failing lessons.</summary>
    public class TestForm : Form
    {
        private readonly Label lblSummary;
        private readonly ListView lstResults;

        public TestForm()
        {
            Text = "Veri Testleri";
            Width = 720;
            Height = 480;
            StartPosition = FormStartPosition.CenterParent;

            lblSummary = new Label { Dock = DockStyle.Top, Height = 36, Font = new Font("Segoe UI", 10F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            lstResults = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
            lstResults.Columns.Add("Ders", 200);
            lstResults.Columns.Add("Haftalık Saat", 100);
            lstResults.Columns.Add("Dağılım", 160);
            lstResults.Columns.Add("Sonuç", 180);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
            var btnClose = new Button { Text = "Kapat", Width = 100, Height = 30, DialogResult = DialogResult.OK };
            var btnFix = new Button { Text = "Hatalıları Varsayılan Dağılımla Düzelt", Width = 260, Height = 30 };
            btnFix.Click += (_, _) => FixFailing();
            buttons.Controls.AddRange(new Control[] { btnClose, btnFix });

            // The list is added to Controls before the label and the button row, so it is docked
            // last and fills the space the other two leave.
            Controls.Add(lstResults);
            Controls.Add(lblSummary);
            Controls.Add(buttons);
            // Escape presses the close button, whose OK result ends the dialog when it is shown
            // modally.
            CancelButton = btnClose;
            RunTests();
        }

        private void RunTests()
        {
            var lessons = DataService.Instance.Lessons;
            lstResults.Items.Clear();
            foreach (var lesson in lessons)
            {
                var valid = lesson.IsDistributionValid();
                // The third cell joins the distribution with dashes, e.g. 2-2-1. For a failing
                // lesson the fourth cell gives the sum against Hours, so a 2-1 distribution on a
                // 4-hour lesson reads toplam 3 ≠ 4.
                var item = new ListViewItem(new[]
                {
                    lesson.Name ?? string.Empty,
                    lesson.Hours.ToString(),
                    lesson.WeeklyDistribution.Count == 0 ? "(boş)" : string.Join("-", lesson.WeeklyDistribution),
                    valid ? "Geçti" : $"Hatalı: toplam {lesson.WeeklyDistribution.Sum()} ≠ {lesson.Hours}"
                }) { ForeColor = valid ? Color.DarkGreen : Color.DarkRed };
                lstResults.Items.Add(item);
            }

            // Validity is asked again here rather than counted in the loop. With 5 lessons of
            // which 2 fail, the label reads 5 … 3 geçti, 2 hatalı; an empty list gets its own
            // sentence.
            var failing = lessons.Count(l => !l.IsDistributionValid());
            lblSummary.Text = lessons.Count == 0 ? "Test edilecek ders yok." : $"{lessons.Count} ders test edildi: {lessons.Count - failing} geçti, {failing} hatalı.";
        }

        private void FixFailing()
        {
            var dataService = DataService.Instance;
            var lessons = dataService.Lessons;
            var failing = lessons.Where(l => !l.IsDistributionValid()).ToList();
            if (failing.Count == 0)
            {
                MessageBox.Show("Düzeltilecek hatalı dağılım yok.", "Veri Testleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"{failing.Count} dersin dağılımı varsayılana çekilecek. Devam edilsin mi?", "Veri Testleri", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            failing.ForEach(l => l.SetDefaultDistribution());
            // The whole list the failing lessons were taken from is assigned back, and RunTests
            // then rereads the lessons from the service.
            dataService.Lessons = lessons;
            RunTests();
            MessageBox.Show($"{failing.Count} ders düzeltildi ve kaydedildi.", "Veri Testleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

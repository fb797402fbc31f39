using System.Globalization;
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami
{
    public class NobetForm : Form
    {
        private static readonly CultureInfo Turkish = new("tr-TR");
        private readonly DataService dataService = DataService.Instance;
        private readonly TextBox txtPlaces;
        private readonly ComboBox cmbColumn;
        private readonly TextBox txtValue;
        private readonly DataGridView grid;
        private List<DutySchedule> duties;

        public NobetForm()
        {
            Text = "Nöbetler";
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;

            duties = dataService.Duties;
            var top = new Panel { Dock = DockStyle.Top, Height = 190 };
            txtPlaces = new TextBox
            {
                Left = 20, Top = 36, Width = 260, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Text = string.Join(Environment.NewLine, duties.Select(d => d.DutyLocation).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct())
            };
            var btnDistribute = new Button { Text = "Nöbet Dağıt", Left = 20, Top = 144, Width = 260, Height = 32 };
            btnDistribute.Click += (_, _) => DistributeDuties();

            cmbColumn = new ComboBox { Left = 320, Top = 36, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbColumn.Items.AddRange(new object[] { "Yer", "Öğretmen" });
            cmbColumn.SelectedIndex = 0;
            txtValue = new TextBox { Left = 320, Top = 72, Width = 200 };
            var btnApply = new Button { Text = "Seçilenlere Uygula", Left = 320, Top = 108, Width = 200, Height = 32 };
            btnApply.Click += (_, _) => ApplyBulkEdit();

            top.Controls.AddRange(new Control[]
            {
                new Label { Text = "Nöbet yerleri (her satıra bir yer):", Left = 20, Top = 12, Width = 260 },
                txtPlaces, btnDistribute,
                new Label { Text = "Toplu düzenleme (seçili satırlar):", Left = 320, Top = 12, Width = 260 },
                cmbColumn, txtValue, btnApply
            });

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            grid.Columns.Add("Gün", "Gün");
            grid.Columns.Add("Yer", "Yer");
            grid.Columns.Add("Öğretmen", "Öğretmen");

            Controls.Add(grid);
            Controls.Add(top);
            ShowDuties();
        }

        // Toasts and dialogs need the window that hosts this module.
        private Form Host => TopLevelControl as Form ?? this;

        private void ShowDuties()
        {
            grid.Rows.Clear();
            foreach (var duty in duties)
            {
                var index = grid.Rows.Add(Turkish.DateTimeFormat.GetDayName(duty.Day), duty.DutyLocation, duty.TeacherName);
                grid.Rows[index].Tag = duty;
            }
        }

        private void DistributeDuties()
        {
            var places = txtPlaces.Lines.Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();
            if (places.Count == 0)
            {
                MessageBox.Show("En az bir nöbet yeri yazın (her satıra bir yer).", "Nöbetler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var teachers = dataService.Teachers;
            var result = new SimpleDutyDistributor().DistributeDuties(teachers, places);
            if (result.Count == 0)
            {
                MessageBox.Show("Kayıtlı öğretmen yok. Nöbet dağıtmak için önce öğretmen ekleyin.", "Nöbetler", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            duties = result;
            dataService.Duties = duties;
            ShowDuties();
            UserExperienceService.Instance.ShowToast(Host, $"{duties.Count} nöbet {teachers.Count} öğretmene dağıtıldı ve kaydedildi.");
        }

        private void ApplyBulkEdit()
        {
            if (grid.SelectedRows.Count == 0 || string.IsNullOrWhiteSpace(txtValue.Text))
            {
                MessageBox.Show("Tablodan satır seçin ve yeni değeri yazın.", "Nöbetler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var count = SaveBulkEdit((string)cmbColumn.SelectedItem, txtValue.Text.Trim());
            MessageBox.Show($"{count} satır güncellendi ve kaydedildi.", "Nöbetler", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private int SaveBulkEdit(string column, string value)
        {
            var count = UserExperienceService.Instance.ApplyBulkTextEdit(grid, column, value);
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                // Each row carries its duty, so a re-sorted grid still saves into the right one.
                var duty = (DutySchedule)row.Tag;
                duty.DutyLocation = row.Cells["Yer"].Value as string;
                duty.TeacherName = row.Cells["Öğretmen"].Value as string;
            }

            dataService.Duties = duties;
            return count;
        }
    }
}

/*
 * Modal dialog that edits the font family, size and style in AppSettings with a live preview, then
 * saves them and reapplies the theme on the open main window. The style combo's index is used
 * directly as an index into Styles, and the preview is rebuilt from the three controls after each
 * change.
 */
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>Font family, size and style, saved to the settings and applied to the main window.</summary>
    public class FontAyarlariForm : Form
    {
        /// <summary>
        /// Combo entries are added in this order, so cmbStyle.SelectedIndex indexes this array
        /// directly in SelectedFont and Save.
        /// </summary>
        private static readonly (string Text, FontStyle Style)[] Styles =
        {
            ("Normal", FontStyle.Regular),
            ("Kalın", FontStyle.Bold),
            ("İtalik", FontStyle.Italic),
            ("Kalın İtalik", FontStyle.Bold | FontStyle.Italic),
            ("Altı Çizili", FontStyle.Underline)
        };

        private readonly ComboBox cmbFamily;
        private readonly NumericUpDown numSize;
        private readonly ComboBox cmbStyle;
        private readonly Label lblPreview;

        public FontAyarlariForm()
        {
            Text = "Yazı Tipi Ayarları";
            Width = 480;
            Height = 340;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var settings = DataService.Instance.AppSettings;

            cmbFamily = new ComboBox { Left = 130, Top = 20, Width = 300, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbFamily.Items.AddRange(FontFamily.Families.Select(f => (object)f.Name).ToArray());
            // A saved family that is not installed is inserted at the top so it can still be
            // selected and saved back unchanged.
            if (!cmbFamily.Items.Contains(settings.FontFamily))
            {
                cmbFamily.Items.Insert(0, settings.FontFamily);
            }
            cmbFamily.SelectedItem = settings.FontFamily;

            numSize = new NumericUpDown { Left = 130, Top = 60, Width = 80, Minimum = 8, Maximum = 24, DecimalPlaces = 1, Increment = 0.5M };
            // Clamped to the control's 8–24 range first, since NumericUpDown throws for an
            // out-of-range Value; e.g. a saved 30 shows as 24.
            numSize.Value = (decimal)Math.Max(8, Math.Min(24, settings.FontSize));

            cmbStyle = new ComboBox { Left = 130, Top = 100, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbStyle.Items.AddRange(Styles.Select(s => (object)s.Text).ToArray());
            // FindIndex returns -1 when the saved style is not in the table, e.g. Strikeout, and
            // Math.Max turns that into 0, "Normal".
            cmbStyle.SelectedIndex = Math.Max(0, Array.FindIndex(Styles, s => s.Style == settings.GetFontStyle()));

            lblPreview = new Label { Left = 20, Top = 145, Width = 420, Height = 80, Text = "Örnek metin: Ders Programı 123", BorderStyle = BorderStyle.FixedSingle };

            var btnSave = new Button { Text = "Kaydet", Left = 220, Top = 250, Width = 100, Height = 30 };
            var btnCancel = new Button { Text = "İptal", Left = 330, Top = 250, Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            btnSave.Click += (_, _) => Save();

            // Handlers are attached after the initial values are set, so construction raises no
            // preview events; the UpdatePreview call at the end draws the first preview.
            cmbFamily.SelectedIndexChanged += (_, _) => UpdatePreview();
            numSize.ValueChanged += (_, _) => UpdatePreview();
            cmbStyle.SelectedIndexChanged += (_, _) => UpdatePreview();

            Controls.AddRange(new Control[]
            {
                new Label { Text = "Yazı tipi:", Left = 20, Top = 23, Width = 100 }, cmbFamily,
                new Label { Text = "Boyut:", Left = 20, Top = 63, Width = 100 }, numSize,
                new Label { Text = "Stil:", Left = 20, Top = 103, Width = 100 }, cmbStyle,
                lblPreview, btnSave, btnCancel
            });
            CancelButton = btnCancel;
            UpdatePreview();
        }

        /// <summary>
        /// A new Font is created from the three controls on every call.
        /// </summary>
        private Font SelectedFont() => new((string)cmbFamily.SelectedItem, (float)numSize.Value, Styles[cmbStyle.SelectedIndex].Style);

        private void UpdatePreview()
        {
            lblPreview.Font = SelectedFont();
        }

        private void Save()
        {
            var dataService = DataService.Instance;
            var settings = dataService.AppSettings;
            settings.FontFamily = (string)cmbFamily.SelectedItem;
            settings.FontSize = (float)numSize.Value;
            settings.SetFontStyle(Styles[cmbStyle.SelectedIndex].Style);
            // The edited settings object is assigned back through the AppSettings property.
            dataService.AppSettings = settings;
            // Only the first open AnaForm is restyled; with none open, the settings are saved
            // without a visual update.
            Application.OpenForms.OfType<AnaForm>().FirstOrDefault()?.ApplyTheme(settings.GetThemeBackColor());
            MessageBox.Show($"Yazı ayarları kaydedildi: {settings.FontFamily} {settings.FontSize:0.#} {Styles[cmbStyle.SelectedIndex].Text}", "Tipografi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult closes the dialog when it is shown modally.
            DialogResult = DialogResult.OK;
        }
    }
}

namespace DersProgrami
{
    /// <summary>Program purpose, version and support text.</summary>
    public class HakkindaForm : Form
    {
        public HakkindaForm()
        {
            Text = "Hakkında";
            Width = 520;
            Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var lblTitle = new Label
            {
                Text = "Ders Programı",
                Left = 20,
                Top = 15,
                Width = 460,
                Height = 32,
                Font = new Font("Segoe UI", 14F, FontStyle.Bold)
            };

            var lblVersion = new Label
            {
                Text = "Sürüm: " + Application.ProductVersion,
                Left = 20,
                Top = 50,
                Width = 460,
                Font = new Font("Segoe UI", 9F, FontStyle.Regular)
            };

            var lblInfo = new Label
            {
                Text = "Okulunuzun öğretmen, sınıf, ders ve öğrenci kayıtlarını tek yerde tutar; haftalık ders programını, "
                    + "nöbet çizelgesini ve sınav oturma planlarını hazırlar.\n\n"
                    + "Destek: Sorun yaşarsanız Ayarlar › Raporlama Merkezi'nden standart rapor paketi üretip "
                    + "okul yöneticinize veya destek ekibine iletin. Verileriniz Ayarlar › Veri Merkezi'nden yedeklenebilir.",
                Left = 20,
                Top = 80,
                Width = 460,
                Height = 170,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Regular)
            };

            var btnClose = new Button
            {
                Text = "Kapat",
                Left = 380,
                Top = 270,
                Width = 100,
                Height = 30,
                DialogResult = DialogResult.OK
            };

            Controls.AddRange(new Control[] { lblTitle, lblVersion, lblInfo, btnClose });
            AcceptButton = btnClose;
        }
    }
}

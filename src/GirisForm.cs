/*
 * Each tab's button passes its text boxes to one AuthService call and shows the returned message;
 * only sign-in and demo login set DialogResult. Registration and password reset return to the
 * sign-in tab on success, and registration also copies the trimmed user name there. Saved
 * credentials are filled in before the starting tab is chosen.
 */
using DersProgrami.Services;

namespace DersProgrami
{
    /// <summary>
    /// Sign-in window shown before the main window: sign in, register, reset the password or
    /// continue with the demo session. It closes with DialogResult.OK once a session is open.
    /// </summary>
    public class GirisForm : Form
    {
        private readonly AuthService auth = AuthService.Instance;
        private readonly TabControl tabs = new() { Dock = DockStyle.Fill };

        public GirisForm()
        {
            Text = "Ders Programı - Giriş";
            Width = 440;
            Height = 340;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9.5f);

            var girisPage = new TabPage("Giriş");
            // The sign-in box is also captured by the registration handler, which fills in the
            // newly registered user name.
            var txtKimlik = AddField(girisPage, "Kullanıcı adı veya e-posta", 0);
            var txtSifre = AddField(girisPage, "Şifre", 1, password: true);
            // Placed at about the height of a third field, since the sign-in page has only two.
            var chkHatirla = new CheckBox { Text = "Beni hatırla", Left = 20, Top = 130, Width = 200 };
            girisPage.Controls.Add(chkHatirla);
            AddButton(girisPage, "Giriş Yap", () =>
            {
                // The remember flag goes to TryLogin; on failure the returned message is shown and
                // the dialog stays open.
                if (auth.TryLogin(txtKimlik.Text, txtSifre.Text, chkHatirla.Checked, out var message))
                {
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    MessageBox.Show(this, message, "Giriş", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });

            var kayitPage = new TabPage("Kayıt");
            var txtKayitKullanici = AddField(kayitPage, "Kullanıcı adı", 0);
            var txtKayitEposta = AddField(kayitPage, "E-posta", 1);
            var txtKayitSifre = AddField(kayitPage, "Şifre", 2, password: true);
            AddButton(kayitPage, "Kayıt Ol", () =>
            {
                var ok = auth.TryRegister(txtKayitKullanici.Text, txtKayitEposta.Text, txtKayitSifre.Text, out var message);
                MessageBox.Show(this, message, "Kayıt", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                if (ok)
                {
                    // The trimmed text is copied, so the sign-in box gets the user name without
                    // surrounding spaces.
                    txtKimlik.Text = txtKayitKullanici.Text.Trim();
                    tabs.SelectedTab = girisPage;
                }
            });

            var sifirlaPage = new TabPage("Şifre Sıfırlama");
            var txtSifirlaKullanici = AddField(sifirlaPage, "Kullanıcı adı", 0);
            var txtSifirlaEposta = AddField(sifirlaPage, "E-posta", 1);
            var txtYeniSifre = AddField(sifirlaPage, "Yeni şifre", 2, password: true);
            AddButton(sifirlaPage, "Şifreyi Sıfırla", () =>
            {
                var ok = auth.TryResetPassword(txtSifirlaKullanici.Text, txtSifirlaEposta.Text, txtYeniSifre.Text, out var message);
                MessageBox.Show(this, message, "Şifre Sıfırlama", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                if (ok)
                {
                    tabs.SelectedTab = girisPage;
                }
            });

            tabs.TabPages.AddRange(new[] { girisPage, kayitPage, sifirlaPage });

            var btnDemo = new Button { Text = "Demo ile devam", Dock = DockStyle.Bottom, Height = 34 };
            btnDemo.Click += (_, _) =>
            {
                // If demo login fails nothing is shown and the dialog stays open; on success
                // sample data mode is turned on before the dialog closes.
                if (auth.LoginAsDemo(out _))
                {
                    UserExperienceService.Instance.EnsureSampleDataMode();
                    DialogResult = DialogResult.OK;
                }
            };

            // Tabs are added before the demo button so the button docks to the bottom edge first
            // and the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(btnDemo);

            // The box is ticked along with the prefilled values, so the next TryLogin receives
            // true again unless the user unticks it.
            if (auth.TryGetRememberedCredentials(out var identity, out var password))
            {
                txtKimlik.Text = identity;
                txtSifre.Text = password;
                chkHatirla.Checked = true;
            }

            // With no account yet the window opens on registration.
            tabs.SelectedTab = auth.HasAnyUser() || auth.HasRememberedSession() ? girisPage : kayitPage;
        }

        private static TextBox AddField(TabPage page, string label, int row, bool password = false)
        {
            // Rows are 56 px apart: the label at 12 + 56·row and the box 22 px lower, so row 2
            // puts the box at 146.
            page.Controls.Add(new Label { Text = label, Left = 20, Top = 12 + (row * 56), Width = 360 });
            var textBox = new TextBox { Left = 20, Top = 34 + (row * 56), Width = 370, UseSystemPasswordChar = password };
            page.Controls.Add(textBox);
            return textBox;
        }

        private static void AddButton(TabPage page, string text, Action onClick)
        {
            // Every page's button sits at the same spot, below the third row's box.
            var button = new Button { Text = text, Left = 240, Top = 180, Width = 150, Height = 32 };
            button.Click += (_, _) => onClick();
            page.Controls.Add(button);
        }
    }
}

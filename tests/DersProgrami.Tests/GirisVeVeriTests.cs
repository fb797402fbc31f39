/*
 * Tests AuthService sign-up, sign-in, lockout, password reset and remember-me, then demo sample
 * data, DataService persistence with backups and defaults, and the SecurityService helpers. The
 * constructor runs before each test: it clears the data folder, signs out and re-initializes
 * AuthService, so no user or session carries over. Some steps imitate a restart by calling
 * Initialize again.
 */
using DersProgrami.Models;
using DersProgrami.Services;

namespace DersProgrami.Tests
{
    public class GirisVeVeriTests
    {
        private readonly AuthService auth = AuthService.Instance;

        public GirisVeVeriTests()
        {
            TestData.Reset();
            auth.Logout();
            auth.Initialize();
        }

        [Fact]
        public void RegisterSignInLockoutAndReset()
        {
            Assert.False(auth.HasAnyUser());
            // The three refusals cover a too-short user name, an e-mail whose domain has no dot,
            // and a too-short password; only the fourth call has all three valid.
            Assert.False(auth.TryRegister("a", "ayse@okul.example", "sifre123", out _));
            Assert.False(auth.TryRegister("ayse", "ayse@okul", "sifre123", out _));
            Assert.False(auth.TryRegister("ayse", "ayse@okul.example", "123", out _));
            Assert.True(auth.TryRegister("ayse", "ayse@okul.example", "sifre123", out _));
            // This name differs from the registered one only in letter case and is still refused,
            // so user names are compared without regard to case.
            Assert.False(auth.TryRegister("AYSE", "baska@okul.example", "sifre123", out var taken));
            Assert.Equal("Bu kullanıcı adı zaten kullanılıyor.", taken);

            // Sign-in accepts the e-mail as identity, yet the session reports the user name.
            Assert.True(auth.TryLogin("ayse@okul.example", "sifre123", false, out _));
            Assert.Equal("ayse", auth.CurrentSession.UserName);

            string message = null;
            for (var i = 0; i < 5; i++)
            {
                // By the fifth failed attempt the message reports the lock.
                Assert.False(auth.TryLogin("ayse", "yanlis99", false, out message));
            }

            Assert.Contains("kilitlendi", message);
            // Once the account is locked, even the right password is refused.
            Assert.False(auth.TryLogin("ayse", "sifre123", false, out var locked));
            Assert.StartsWith("Hesap geçici olarak kilitlendi.", locked);

            // A fresh start reads the lockout from kullanicilar.json.
            auth.Initialize();
            Assert.False(auth.TryLogin("ayse", "sifre123", false, out _));

            Assert.False(auth.TryResetPassword("ayse", "baska@okul.example", "yeniSifre1", out _));
            // A reset needs the account's own e-mail. After it, the old password fails and the new
            // one signs in, even though the account was locked a moment before.
            Assert.True(auth.TryResetPassword("ayse", "ayse@okul.example", "yeniSifre1", out _));
            Assert.False(auth.TryLogin("ayse", "sifre123", false, out _));
            Assert.True(auth.TryLogin("ayse", "yeniSifre1", false, out _));
        }

        [Fact]
        public void RememberMeSignsInOnTheNextStartAndRefusesAChangedSession()
        {
            auth.TryRegister("mehmet", "mehmet@okul.example", "sifre123", out _);
            Assert.True(auth.TryLogin("mehmet", "sifre123", true, out _));

            // The next start: a new session is read from the protected files.
            auth.Logout(clearRemembered: false);
            auth.Initialize();
            Assert.True(auth.HasRememberedSession());
            Assert.True(auth.TryGetRememberedCredentials(out var identity, out var password));
            // The stored credentials come back exactly as typed.
            Assert.Equal(("mehmet", "sifre123"), (identity, password));
            Assert.True(auth.TryAutoLogin(out _));
            Assert.Equal("mehmet", auth.CurrentSession.UserName);

            var sessionPath = Path.Combine(TestData.Folder, "remember.session");
            var payload = File.ReadAllText(sessionPath).ToCharArray();
            // One character of the stored session file is swapped; auto sign-in must then fail and
            // delete the file.
            payload[10] = payload[10] == 'A' ? 'B' : 'A';
            File.WriteAllText(sessionPath, new string(payload));
            auth.Logout(clearRemembered: false);
            Assert.False(auth.TryAutoLogin(out _));
            Assert.False(File.Exists(sessionPath));

            // Signing out forgets the remembered session.
            Assert.True(auth.TryLogin("mehmet", "sifre123", true, out _));
            auth.Logout();
            Assert.False(auth.HasRememberedSession());
            Assert.False(auth.TryAutoLogin(out _));
        }

        [Fact]
        public void DemoSeedsTheSampleStudentsOnlyWhenThereIsNoStudentFile()
        {
            Assert.True(auth.LoginAsDemo(out _));
            UserExperienceService.Instance.EnsureSampleDataMode();
            Assert.True(auth.CurrentSession.IsDemo);
            // After a demo sign-in with no student file, sample mode fills in three students
            // numbered 1001 to 1003.
            Assert.Equal(new[] { 1001, 1002, 1003 }, DataService.Instance.Students.Select(s => s.Number));

            DataService.Instance.Students = new List<Student> { new() { Name = "Ece", Number = 7, ClassName = "9-A" } };
            UserExperienceService.Instance.EnsureSampleDataMode();
            // Once a student file exists, a second call keeps its single student instead of
            // reseeding.
            Assert.Equal("Ece", Assert.Single(DataService.Instance.Students).Name);
        }

        [Fact]
        public void SavedDataIsReadBackAndAnOverwriteKeepsABackup()
        {
            var data = DataService.Instance;
            var settings = data.AppSettings;
            settings.FontSize = 14;
            settings.UseDarkMode = true;
            data.AppSettings = settings;
            data.Teachers = new List<Teacher> { new() { FirstName = "Ayşe", LastName = "Yılmaz" } };

            Assert.Equal(14, data.AppSettings.FontSize);
            Assert.True(data.AppSettings.UseDarkMode);
            Assert.Equal("Yılmaz", Assert.Single(data.Teachers).LastName);

            settings.FontSize = 12;
            data.AppSettings = settings;
            // The first save had no earlier file to back up, so overwriting it yields exactly one
            // appsettings backup, which holds the earlier FontSize of 14.
            var backup = Assert.Single(Directory.GetFiles(data.GetBackupsPath(), "appsettings_*.json"));
            Assert.Contains("\"FontSize\": 14", File.ReadAllText(backup));

            // An unreadable file gives the defaults.
            File.WriteAllText(data.GetDataPath("appsettings.json"), "{ bozuk");
            // 10 is the default font size. No lessons file was written since the reset, so Lessons
            // is empty.
            Assert.Equal(10F, data.AppSettings.FontSize);
            Assert.Empty(data.Lessons);
        }

        [Fact]
        public void SecurityHelpersRefuseWhatTheyCannotVouchFor()
        {
            Assert.True(SecurityService.TryUnprotectForCurrentUser(SecurityService.ProtectForCurrentUser("gizli|veri"), out var plain));
            Assert.Equal("gizli|veri", plain);
            // A well-formed Base64 string that ProtectForCurrentUser did not produce is refused,
            // and so is text that is not Base64 at all.
            Assert.False(SecurityService.TryUnprotectForCurrentUser("bm90LXByb3RlY3RlZA==", out _));
            Assert.False(SecurityService.TryUnprotectForCurrentUser("%%%", out _));
            // The hex output is uppercase, with no separators.
            Assert.Equal("A591A6D40BF420404A011733CFB7B190D62C65BF0BCDA32B57B277D9AD9F146E", SecurityService.ComputeSha256("Hello World"));
            Assert.False(SecurityService.FixedTimeEquals("abc", "abd"));
            // Different content and different length both compare unequal.
            Assert.False(SecurityService.FixedTimeEquals("abc", "abcd"));

            var path = Path.Combine(TestData.Folder, "okul.json");
            File.WriteAllText(path, new string('x', 100));
            // The limit is inclusive: a 100-byte file passes at 100 and fails at 99, and a missing
            // file fails.
            Assert.True(SecurityService.IsSafeFileSize(path, 100));
            Assert.False(SecurityService.IsSafeFileSize(path, 99));
            Assert.False(SecurityService.IsSafeFileSize(path + ".yok", 100));
        }
    }
}

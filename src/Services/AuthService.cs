/*
 * Manages local user accounts kept in a JSON file: registration, PBKDF2 password hashing, login
 * with a temporary lockout after repeated failures, password reset, demo sessions and "remember
 * me" sessions. A lazily created singleton loads the store on construction, and every public
 * method takes syncRoot, so the store, the two lookup dictionaries and CurrentSession change under
 * one lock. Each change goes through SaveStore, which rebuilds the name and email indexes before
 * writing, so FindUser always sees current data. Remembering writes two protected files. The
 * session file holds a username, a random token and an expiry, and is read by TryAutoLogin. The
 * credentials file holds the identity and a Base64 password, and is read by
 * TryGetRememberedCredentials. ClearRememberedSession deletes both files and clears every user's
 * token hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DersProgrami.Services
{
    public sealed class AuthService
    {
        /// <summary>
        /// PBKDF2 iteration count used by HashPassword at registration, login and reset; the count
        /// is not stored per user, so changing it makes every existing hash stop matching.
        /// </summary>
        private const int HashIterations = 120_000;
        private const int SaltSize = 16;
        /// <summary>
        /// Used both as the PBKDF2 output length and as the number of random bytes in a remember
        /// token.
        /// </summary>
        private const int HashSize = 32;
        /// <summary>
        /// On the fifth consecutive wrong password the counter is reset to 0 and LockoutUntilUtc is
        /// set.
        /// </summary>
        private const int MaxFailedLoginAttempts = 5;
        private static readonly TimeSpan LoginLockoutDuration = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan RememberTokenDuration = TimeSpan.FromDays(30);
        /// <summary>
        /// Anchored, so the whole name must be 3 to 32 ASCII letters, digits, dots, underscores or
        /// hyphens; this also keeps '|' out of usernames, which the remember-session format relies
        /// on.
        /// </summary>
        private static readonly Regex UserNameRegex = new Regex("^[a-zA-Z0-9._-]{3,32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private readonly object syncRoot = new object();
        private readonly DataService dataService = DataService.Instance;
        private readonly string usersPath;
        private readonly string rememberPath;
        private readonly string rememberCredentialsPath;
        /// <summary>
        /// Case-insensitive lookup indexes filled only by RebuildUserIndex; on duplicate keys the
        /// later user in store.Users wins.
        /// </summary>
        private readonly Dictionary<string, AuthUser> userByName = new Dictionary<string, AuthUser>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AuthUser> userByEmail = new Dictionary<string, AuthUser>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ExecutionAndPublication makes the private constructor, and so the first LoadStore, run
        /// exactly once even when several threads read Instance first.
        /// </summary>
        private static readonly Lazy<AuthService> lazy = new Lazy<AuthService>(() => new AuthService(), LazyThreadSafetyMode.ExecutionAndPublication);
        public static AuthService Instance => lazy.Value;

        /// <summary>
        /// Compared case-insensitively with the user's email in SetSession to decide IsAdmin.
        /// </summary>
        private const string AdminEmail = "admin@mail.example";
        /// <summary>
        /// Null while nobody is signed in; set by SetSession or LoginAsDemo and cleared by Logout.
        /// </summary>
        public AuthSession CurrentSession { get; private set; }
        private AuthStore store = new AuthStore();

        /// <summary>
        /// Paths must be assigned before LoadStore, which reads usersPath and may write it; no lock
        /// is taken because only the Lazy factory calls this.
        /// </summary>
        private AuthService()
        {
            usersPath = dataService.GetDataPath("kullanicilar.json");
            rememberPath = dataService.GetDataPath("remember.session");
            rememberCredentialsPath = dataService.GetDataPath("remember.credentials");
            LoadStore();
        }

        /// <summary>
        /// Reloads from disk, discarding any in-memory state that was not saved.
        /// </summary>
        public void Initialize()
        {
            lock (syncRoot)
            {
                LoadStore();
            }
        }

        /// <summary>
        /// Inactive and demo accounts do not count, so an empty store or one with only demo users
        /// gives false.
        /// </summary>
        public bool HasAnyUser()
        {
            lock (syncRoot)
            {
                return store.Users.Any(u => u.IsActive && !u.IsDemoAccount);
            }
        }

        public bool HasRememberedSession()
        {
            lock (syncRoot)
            {
                // Only existence is checked; a file that later fails to unprotect still makes this
                // true.
                return File.Exists(rememberPath) || File.Exists(rememberCredentialsPath);
            }
        }

        /// <summary>
        /// Expects the unprotected text "identity|base64password". Any failure clears the
        /// remembered state and returns false with both outputs empty: unprotect failing, a wrong
        /// part count, invalid Base64 (FormatException, caught below) or a blank field.
        /// </summary>
        public bool TryGetRememberedCredentials(out string identity, out string password)
        {
            lock (syncRoot)
            {
                identity = string.Empty;
                password = string.Empty;
                if (!File.Exists(rememberCredentialsPath))
                {
                    return false;
                }

                try
                {
                    string payload = File.ReadAllText(rememberCredentialsPath, Encoding.UTF8);
                    if (!SecurityService.TryUnprotectForCurrentUser(payload, out string plain))
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    // Base64 never contains '|', so the password cannot break the split; for
                    // example "ali|MTIzNDU2" gives identity "ali" and password "123456". An
                    // identity containing '|' yields three parts and is rejected.
                    string[] parts = plain.Split('|');
                    if (parts.Length != 2)
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    identity = parts[0].Trim();
                    password = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                    if (string.IsNullOrWhiteSpace(identity) || string.IsNullOrWhiteSpace(password))
                    {
                        ClearRememberedSession();
                        identity = string.Empty;
                        password = string.Empty;
                        return false;
                    }

                    return true;
                }
                catch
                {
                    ClearRememberedSession();
                    identity = string.Empty;
                    password = string.Empty;
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order (name format, email format, password, name taken, email
        /// taken) and the first failure's message is returned. The uniqueness scans cover inactive
        /// accounts too.
        /// </summary>
        public bool TryRegister(string userName, string email, string password, out string message)
        {
            lock (syncRoot)
            {
                // The username is only trimmed and keeps its case; the email is trimmed and
                // lowercased. Both are compared ignoring case.
                string normalizedUser = NormalizeUserName(userName);
                string normalizedEmail = NormalizeEmail(email);

                if (!IsUserNameValid(normalizedUser))
                {
                    message = "Kullanıcı adı 3-32 karakter olmalı ve yalnızca harf, rakam, nokta, alt çizgi, tire içermelidir.";
                    return false;
                }

                if (!IsEmailValid(normalizedEmail))
                {
                    message = "Geçerli bir e-posta adresi giriniz.";
                    return false;
                }

                if (!IsPasswordStrong(password, out string pwError))
                {
                    message = pwError;
                    return false;
                }

                if (store.Users.Any(u => string.Equals(u.UserName, normalizedUser, StringComparison.OrdinalIgnoreCase)))
                {
                    message = "Bu kullanıcı adı zaten kullanılıyor.";
                    return false;
                }

                if (store.Users.Any(u => string.Equals(u.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)))
                {
                    message = "Bu e-posta adresi zaten kayıtlı.";
                    return false;
                }

                // Each user gets a fresh random salt, so equal passwords produce different hashes.
                string salt = GenerateSalt();
                string passwordHash = HashPassword(password, salt);

                store.Users.Add(new AuthUser
                {
                    Id = Guid.NewGuid().ToString("N"),
                    UserName = normalizedUser,
                    Email = normalizedEmail,
                    PasswordHash = passwordHash,
                    PasswordSalt = salt,
                    CreatedAtUtc = DateTime.UtcNow,
                    IsActive = true,
                    IsDemoAccount = false,
                    FailedLoginCount = 0,
                    LockoutUntilUtc = null
                });

                // SaveStore also rebuilds the indexes, so the new account can be found by FindUser
                // at once.
                SaveStore();
                message = "Kayıt başarılı. Artık giriş yapabilirsiniz.";
                return true;
            }
        }

        public bool TryLogin(string userNameOrEmail, string password, bool rememberMe, out string message)
        {
            lock (syncRoot)
            {
                // Only the identity is trimmed; leading or trailing spaces in the password stay
                // significant.
                string logonIdentity = (userNameOrEmail ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(logonIdentity) || string.IsNullOrWhiteSpace(password))
                {
                    message = "Kullanıcı adı/e-posta ve şifre zorunludur.";
                    return false;
                }

                AuthUser user = FindUser(logonIdentity);
                // An unknown user and an inactive user get the same text as a wrong password, and
                // neither touches any failure counter.
                if (user == null || !user.IsActive)
                {
                    message = "Kullanıcı adı veya şifre hatalı.";
                    return false;
                }

                // The lockout is checked before hashing, so while locked even the correct password
                // is refused and the counter is left alone.
                if (IsLocked(user, out TimeSpan lockRemaining))
                {
                    message = $"Hesap geçici olarak kilitlendi. {FormatDuration(lockRemaining)} sonra tekrar deneyin.";
                    return false;
                }

                string hash = HashPassword(password, user.PasswordSalt);
                if (!SecurityService.FixedTimeEquals(hash, user.PasswordHash))
                {
                    // Failures 1 to 4 return the generic message. The fifth sets the count back to
                    // 0 and locks for 10 minutes, so after the lock ends five more failures are
                    // needed. The store is saved so the counter survives a restart.
                    user.FailedLoginCount++;
                    if (user.FailedLoginCount >= MaxFailedLoginAttempts)
                    {
                        user.FailedLoginCount = 0;
                        user.LockoutUntilUtc = DateTime.UtcNow.Add(LoginLockoutDuration);
                        message = "Çok fazla hatalı deneme yapıldı. Hesap geçici olarak kilitlendi.";
                    }
                    else
                    {
                        message = "Kullanıcı adı veya şifre hatalı.";
                    }

                    SaveStore();
                    return false;
                }

                // Success clears the counter and any expired lockout.
                user.FailedLoginCount = 0;
                user.LockoutUntilUtc = null;
                user.LastLoginUtc = DateTime.UtcNow;
                SetSession(user, isDemo: false);

                message = "Giriş başarılı.";
                if (rememberMe)
                {
                    // Both files are attempted even if the first write fails; login still
                    // succeeds, only the message changes.
                    bool rememberSessionSaved = CreateRememberedSession(user);
                    bool credentialSaved = SaveRememberedCredentials(logonIdentity, password);
                    if (!rememberSessionSaved || !credentialSaved)
                    {
                        message = "Giriş başarılı. 'Beni Hatırla' dosyası geçici dosya kilidi nedeniyle bu denemede kaydedilemedi.";
                    }
                }
                else
                {
                    // Signing in without remembering deletes any earlier remember files and clears
                    // all users' token hashes.
                    ClearRememberedSession();
                }

                // Persists LastLoginUtc, the reset counters and any new RememberTokenHash.
                SaveStore();
                return true;
            }
        }

        /// <summary>
        /// Reads "userName|token|expiryTicks". Every validation failure below clears the remembered
        /// state but leaves the default not-found message.
        /// </summary>
        public bool TryAutoLogin(out string message)
        {
            lock (syncRoot)
            {
                message = "Kayıtlı oturum bulunamadı.";
                if (!File.Exists(rememberPath))
                {
                    return false;
                }

                try
                {
                    string plain;
                    string payload = File.ReadAllText(rememberPath, Encoding.UTF8);
                    if (!SecurityService.TryUnprotectForCurrentUser(payload, out plain))
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    string[] parts = plain.Split('|');
                    if (parts.Length != 3)
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    string userName = parts[0].Trim();
                    string token = parts[1].Trim();
                    if (!long.TryParse(parts[2], out long expiresTicks))
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    // The ticks were written from UtcNow, so they are read back as UTC; an expiry
                    // exactly equal to now counts as expired.
                    DateTime expiresAt = new DateTime(expiresTicks, DateTimeKind.Utc);
                    if (expiresAt <= DateTime.UtcNow)
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    AuthUser user = FindUser(userName);
                    // A hash cleared by ClearRememberedSession or a password reset invalidates any
                    // remaining session file.
                    if (user == null || !user.IsActive || string.IsNullOrWhiteSpace(user.RememberTokenHash))
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    // Only the SHA-256 of the token is stored, so the token from the file is
                    // hashed before the constant-time comparison.
                    string incomingHash = SecurityService.ComputeSha256(token);
                    if (!SecurityService.FixedTimeEquals(incomingHash, user.RememberTokenHash))
                    {
                        ClearRememberedSession();
                        return false;
                    }

                    // Unlike the other failures, a locked account keeps the files, so auto-login
                    // can work again once the lockout ends.
                    if (IsLocked(user, out _))
                    {
                        message = "Kayıtlı kullanıcı hesabı geçici olarak kilitli.";
                        return false;
                    }

                    // Auto-login neither resets FailedLoginCount nor extends the token's expiry.
                    user.LastLoginUtc = DateTime.UtcNow;
                    SetSession(user, isDemo: false);
                    SaveStore();
                    message = "Kayıtlı oturum açıldı.";
                    return true;
                }
                catch
                {
                    // Covers read errors and anything else thrown above; the state is cleared and
                    // a distinct message is returned.
                    ClearRememberedSession();
                    message = "Kayıtlı oturum açılamadı.";
                    return false;
                }
            }
        }

        /// <summary>
        /// Needs the username and email of the same user, matched ignoring case; no old password is
        /// asked for. The identity match is checked before password strength, so a mismatch is
        /// reported first.
        /// </summary>
        public bool TryResetPassword(string userName, string email, string newPassword, out string message)
        {
            lock (syncRoot)
            {
                string normalizedUser = NormalizeUserName(userName);
                string normalizedEmail = NormalizeEmail(email);
                AuthUser user = store.Users.FirstOrDefault(u =>
                    string.Equals(u.UserName, normalizedUser, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(u.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));

                if (user == null)
                {
                    message = "Kullanıcı adı ve e-posta eşleşmedi.";
                    return false;
                }

                if (!IsPasswordStrong(newPassword, out string pwError))
                {
                    message = pwError;
                    return false;
                }

                // A new salt is generated rather than reusing the old one; the lockout and
                // remember token are also reset.
                user.PasswordSalt = GenerateSalt();
                user.PasswordHash = HashPassword(newPassword, user.PasswordSalt);
                user.FailedLoginCount = 0;
                user.LockoutUntilUtc = null;
                user.RememberTokenHash = null;
                user.LastPasswordChangeUtc = DateTime.UtcNow;
                // Clears every user's token hash and deletes both remember files, not just this
                // user's.
                ClearRememberedSession();

                SaveStore();
                message = "Şifre başarıyla güncellendi.";
                return true;
            }
        }

        /// <summary>
        /// Does not touch the store or the remember files; the session is tied to no AuthUser,
        /// IsAdmin stays false, and the result is always true.
        /// </summary>
        public bool LoginAsDemo(out string message)
        {
            lock (syncRoot)
            {
                CurrentSession = new AuthSession
                {
                    UserName = "Demo Kullanıcı",
                    Email = "demo@local",
                    IsDemo = true,
                    LoginTimeUtc = DateTime.UtcNow
                };

                message = "Demo oturumu açıldı.";
                return true;
            }
        }

        /// <summary>
        /// Passing false keeps the remember files so a later TryAutoLogin can still succeed.
        /// </summary>
        public void Logout(bool clearRemembered = true)
        {
            lock (syncRoot)
            {
                CurrentSession = null;
                if (clearRemembered)
                {
                    ClearRememberedSession();
                }
            }
        }

        private static bool IsUserNameValid(string userName)
        {
            // The whitespace check comes first because Regex.IsMatch throws on null.
            return !string.IsNullOrWhiteSpace(userName) && UserNameRegex.IsMatch(userName);
        }

        private static bool IsEmailValid(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || email.Length > 128)
            {
                return false;
            }

            int atIndex = email.IndexOf('@');
            int dotIndex = email.LastIndexOf('.');
            return atIndex > 0 && dotIndex > atIndex + 1 && dotIndex < email.Length - 1;
        }

        /// <summary>
        /// The only rule is at least 6 characters and not all whitespace; the message is empty on
        /// success.
        /// </summary>
        private static bool IsPasswordStrong(string password, out string message)
        {
            message = "";
            if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            {
                message = "Şifre en az 6 karakter olmalıdır.";
                return false;
            }

            return true;
        }

        private static string NormalizeUserName(string userName)
        {
            return (userName ?? string.Empty).Trim();
        }

        private static string NormalizeEmail(string email)
        {
            return (email ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static string GenerateSalt()
        {
            var saltBytes = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(saltBytes);
            // 16 bytes encode to a 24-character Base64 string.
            return Convert.ToBase64String(saltBytes);
        }

        /// <summary>
        /// Decoding the stored salt throws FormatException if it is not Base64. The result is 32
        /// bytes of PBKDF2-HMAC-SHA256, returned as 44 Base64 characters; a null password is hashed
        /// as empty.
        /// </summary>
        private static string HashPassword(string password, string saltBase64)
        {
            byte[] salt = Convert.FromBase64String(saltBase64);
            using var pbkdf2 = new Rfc2898DeriveBytes(password ?? string.Empty, salt, HashIterations, HashAlgorithmName.SHA256);
            byte[] hash = pbkdf2.GetBytes(HashSize);
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Locked only while LockoutUntilUtc lies in the future; a null user or a null or past date
        /// gives false and TimeSpan.Zero.
        /// </summary>
        private static bool IsLocked(AuthUser user, out TimeSpan remaining)
        {
            if (user?.LockoutUntilUtc.HasValue == true && user.LockoutUntilUtc.Value > DateTime.UtcNow)
            {
                remaining = user.LockoutUntilUtc.Value - DateTime.UtcNow;
                return true;
            }

            remaining = TimeSpan.Zero;
            return false;
        }

        /// <summary>
        /// Minutes come from TotalMinutes and seconds from the Seconds component. For 9 min 30.5 s
        /// that is 9 and 30, giving "9 dk 30 sn"; 45 s gives "45 sn"; 70 minutes gives "70 dk 0
        /// sn".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalSeconds <= 0)
            {
                return "0 sn";
            }

            int minute = Math.Max(0, (int)duration.TotalMinutes);
            int seconds = Math.Max(0, duration.Seconds);
            if (minute <= 0)
            {
                return $"{seconds} sn";
            }

            return $"{minute} dk {seconds} sn";
        }

        /// <summary>
        /// IsAdmin is recomputed on every login from the email alone; a null user yields empty name
        /// and email.
        /// </summary>
        private void SetSession(AuthUser user, bool isDemo)
        {
            CurrentSession = new AuthSession
            {
                UserName = user?.UserName ?? string.Empty,
                Email = user?.Email ?? string.Empty,
                IsDemo = isDemo,
                IsAdmin = string.Equals(user?.Email, AdminEmail, StringComparison.OrdinalIgnoreCase),
                LoginTimeUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// The plaintext token, username and expiry (now plus 30 days) go into the protected file,
        /// while the user keeps only the token's SHA-256. The hash is set only after a successful
        /// write, and the caller must SaveStore to persist it.
        /// </summary>
        private bool CreateRememberedSession(AuthUser user)
        {
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(HashSize));
            string hash = SecurityService.ComputeSha256(token);
            DateTime expires = DateTime.UtcNow.Add(RememberTokenDuration);

            string payload = SecurityService.ProtectForCurrentUser($"{user.UserName}|{token}|{expires.Ticks}");

            if (!TryWriteTextWithRetry(rememberPath, payload, Encoding.UTF8))
            {
                user.RememberTokenHash = null;
                return false;
            }

            user.RememberTokenHash = hash;
            return true;
        }

        /// <summary>
        /// Returns false without writing when either value is blank; Base64-encoding the password
        /// keeps any '|' in it from breaking the two-part format.
        /// </summary>
        private bool SaveRememberedCredentials(string identity, string password)
        {
            string safeIdentity = (identity ?? string.Empty).Trim();
            string safePassword = password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(safeIdentity) || string.IsNullOrWhiteSpace(safePassword))
            {
                return false;
            }

            string encodedPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(safePassword));
            string payload = SecurityService.ProtectForCurrentUser($"{safeIdentity}|{encodedPassword}");
            return TryWriteTextWithRetry(rememberCredentialsPath, payload, Encoding.UTF8);
        }

        /// <summary>
        /// Clearing every user's hash means a session file that could not be deleted, or a copy of
        /// it, can no longer match in TryAutoLogin.
        /// </summary>
        private void ClearRememberedSession()
        {
            foreach (AuthUser user in store.Users)
            {
                user.RememberTokenHash = null;
            }

            TryDeleteFileIfExists(rememberPath);
            TryDeleteFileIfExists(rememberCredentialsPath);
        }

        /// <summary>
        /// Makes up to 3 attempts, retrying immediately on IOException, and stops at once on
        /// UnauthorizedAccessException. FileMode.Create truncates an existing file, and
        /// FileShare.ReadWrite lets other handles stay open on it.
        /// </summary>
        private static bool TryWriteTextWithRetry(string path, string content, Encoding encoding)
        {
            const int attempts = 3;
            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(stream, encoding ?? Encoding.UTF8))
                    {
                        writer.Write(content ?? string.Empty);
                        writer.Flush();
                        return true;
                    }
                }
                catch (IOException)
                {
                    if (i == attempts)
                    {
                        return false;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }

            // The compiler needs this return; each loop path above has already returned.
            return false;
        }

        /// <summary>
        /// A blank path or missing file is a no-op; IO and access errors are swallowed, so callers
        /// cannot tell whether the delete happened.
        /// </summary>
        private static void TryDeleteFileIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A missing file creates and writes an empty store. Any exception, including a failed
        /// write or malformed JSON, leaves an empty in-memory store; an unreadable file stays on
        /// disk until a later change calls SaveStore.
        /// </summary>
        private void LoadStore()
        {
            try
            {
                if (!File.Exists(usersPath))
                {
                    store = new AuthStore();
                    SaveStore();
                    RebuildUserIndex();
                    return;
                }

                string json = File.ReadAllText(usersPath, Encoding.UTF8);
                // JSON "null" deserializes to null, and a missing Users array leaves it null; both
                // are replaced by empty values.
                store = JsonSerializer.Deserialize<AuthStore>(json) ?? new AuthStore();
                store.Users ??= new List<AuthUser>();
                RebuildUserIndex();
            }
            catch
            {
                store = new AuthStore();
                RebuildUserIndex();
            }
        }

        /// <summary>
        /// Rebuilds the indexes before writing, so they match the store even if the write throws.
        /// </summary>
        private void SaveStore()
        {
            store.Version = 1;
            store.Users ??= new List<AuthUser>();
            RebuildUserIndex();

            string json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
            dataService.WriteFileAtomic(usersPath, json, true);
        }
        private AuthUser FindUser(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity))
            {
                return null;
            }

            if (identity.Contains('@') && userByEmail.TryGetValue(identity, out AuthUser byEmail))
            {
                return byEmail;
            }

            if (userByName.TryGetValue(identity, out AuthUser byName))
            {
                return byName;
            }

            if (userByEmail.TryGetValue(identity, out AuthUser fallbackEmail))
            {
                return fallbackEmail;
            }

            return null;
        }

        private void RebuildUserIndex()
        {
            userByName.Clear();
            userByEmail.Clear();

            foreach (AuthUser user in store.Users)
            {
                // Null entries can come from the JSON file and are skipped instead of throwing.
                if (user == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(user.UserName))
                {
                    userByName[user.UserName] = user;
                }

                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    userByEmail[user.Email] = user;
                }
            }

        }
        /// <summary>
        /// Root shape of the users JSON file, serialized with default property names.
        /// </summary>
        private sealed class AuthStore
        {
            public int Version { get; set; } = 1;
            public List<AuthUser> Users { get; set; } = new List<AuthUser>();
        }

        /// <summary>
        /// One persisted account. PasswordHash and PasswordSalt are Base64; RememberTokenHash is
        /// the SHA-256 of the active remember token, or null.
        /// </summary>
        private sealed class AuthUser
        {
            public string Id { get; set; }
            public string UserName { get; set; }
            public string Email { get; set; }
            public string PasswordHash { get; set; }
            public string PasswordSalt { get; set; }
            /// <summary>
            /// Defaults to true, so a JSON record without this field loads as active.
            /// </summary>
            public bool IsActive { get; set; } = true;
            public bool IsDemoAccount { get; set; }
            public int FailedLoginCount { get; set; }
            public DateTime? LockoutUntilUtc { get; set; }
            public string RememberTokenHash { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public DateTime? LastLoginUtc { get; set; }
            public DateTime? LastPasswordChangeUtc { get; set; }
        }

        /// <summary>
        /// A public snapshot of the signed-in user built at login; later changes to the AuthUser do
        /// not update it.
        /// </summary>
        public sealed class AuthSession
        {
            public string UserName { get; set; }
            public string Email { get; set; }
            public bool IsDemo { get; set; }
            public bool IsAdmin { get; set; }
            public DateTime LoginTimeUtc { get; set; }
        }
    }
}

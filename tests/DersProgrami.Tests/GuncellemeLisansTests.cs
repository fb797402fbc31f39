/*
 * Exercises the cloud service's update check, installer download and licence activation against a
 * local HTTP server. Serve starts a listener on a free loopback port, answers each request through
 * a callback and points the app settings at it. Manifest builds the callback for a normal update,
 * and Sha gives the hex digest the tests compare. Each test resets the data folder and disposes
 * its listener at the end.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DersProgrami.Services;

namespace DersProgrami.Tests
{
    public class GuncellemeLisansTests
    {
        /// <summary>
        /// These bytes are served as the installer; their size and digest go into the manifest.
        /// </summary>
        private static readonly byte[] Package = Encoding.UTF8.GetBytes("kurulum paketi 9.0.0");

        /// <summary>A local server answering every request with respond(url); the settings point at it.</summary>
        private static HttpListener Serve(Func<Uri, (int Status, byte[] Body)> respond, bool secure = false)
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // the HttpListener can take the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var baseUrl = "http://127.0.0.1:" + port;
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            // A background task answers every request with the callback's status and body for as
            // long as the listener keeps listening.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var (status, body) = respond(context.Request.Url);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            // Settings are written once the server is up, so the service reads this base address
            // and the chosen verification mode.
            var settings = DataService.Instance.AppSettings;
            settings.SolteVioApiBaseUrl = baseUrl;
            settings.EnableSecureUpdateVerification = secure;
            settings.TrustedUpdateHostSuffix = "127.0.0.1";
            DataService.Instance.AppSettings = settings;
            return listener;
        }

        /// <summary>
        /// The manifest path returns JSON whose download link has the same scheme, host and port as
        /// the request. The installer path returns Package, and anything else gets 404.
        /// </summary>
        private static Func<Uri, (int, byte[])> Manifest(string sha) => url => url.AbsolutePath == "/api/client/update-manifest"
            ? (200, Encoding.UTF8.GetBytes($"{{\"latestVersion\":\"9.0.0\",\"downloadUrl\":\"{url.GetLeftPart(UriPartial.Authority)}/downloads/Setup-9.0.0.exe\",\"packageSha256\":\"{sha}\",\"packageSizeBytes\":{Package.Length},\"publishedAtUtc\":\"2026-03-01T08:00:00Z\"}}"))
            : url.AbsolutePath == "/downloads/Setup-9.0.0.exe" ? (200, Package) : (404, Array.Empty<byte>());

        private static string Sha(byte[] data)
        {
            using var sha = SHA256.Create();
            // The digest is lowercase hex with BitConverter's dashes removed: 64 characters for
            // SHA-256.
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public async Task NewerVersionIsFoundAndDownloadedWithMatchingHash()
        {
            TestData.Reset();
            using var listener = Serve(Manifest(Sha(Package)));

            var check = await SolteVioCloudService.Instance.CheckForUpdateAsync("1.0.0");
            Assert.True(check.Success, check.Message);
            Assert.True(check.IsUpdateAvailable);
            Assert.Equal("9.0.0", check.LatestVersion);
            // The manifest's published time must come back as a UTC DateTime.
            Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc), check.PublishedAtUtc);

            var download = await SolteVioCloudService.Instance.DownloadUpdateInstallerAsync(check);
            Assert.True(download.Success, download.Message);
            // The installer is saved under the data folder's updates directory, named as the
            // download URL ends.
            Assert.Equal(Path.Combine(TestData.Folder, "updates", "Setup-9.0.0.exe"), download.DownloadedPath);
            Assert.Equal(Sha(Package), Sha(File.ReadAllBytes(download.DownloadedPath)));
        }

        [Fact]
        public async Task WrongHashIsRefusedAndFileRemoved()
        {
            TestData.Reset();
            // The manifest promises a 64-character digest that Package does not have, so the
            // download must fail with a hash message and leave no file behind.
            using var listener = Serve(Manifest(new string('0', 64)));

            var check = await SolteVioCloudService.Instance.CheckForUpdateAsync("1.0.0");
            var download = await SolteVioCloudService.Instance.DownloadUpdateInstallerAsync(check);

            Assert.False(download.Success);
            Assert.Contains("hash", download.Message);
            Assert.False(File.Exists(Path.Combine(TestData.Folder, "updates", "Setup-9.0.0.exe")));
        }

        [Fact]
        public async Task SecureVerificationRefusesHttpBaseAddress()
        {
            TestData.Reset();
            var requests = 0;
            using var listener = Serve(_ => { requests++; return (404, Array.Empty<byte>()); }, secure: true);

            var check = await SolteVioCloudService.Instance.CheckForUpdateAsync("1.0.0");

            Assert.False(check.Success);
            Assert.Contains("HTTPS", check.Message);
            // With secure verification on, the http address is refused before any request; the
            // counter shows the server was never hit.
            Assert.Equal(0, requests);
        }

        [Fact]
        public async Task PageInsteadOfManifestIsAFailedCheck()
        {
            TestData.Reset();
            // A 200 answer that is an HTML page rather than JSON still counts as a failed check
            // and gives the read-error message.
            using var listener = Serve(_ => (200, Encoding.UTF8.GetBytes("<html><body>Bakımda</body></html>")));

            var check = await SolteVioCloudService.Instance.CheckForUpdateAsync("1.0.0");

            Assert.False(check.Success);
            Assert.Equal("Guncelleme yaniti okunamadi.", check.Message);
        }

        [Fact]
        public async Task LicenceRefusalGivesInvalidLicense()
        {
            TestData.Reset();
            using var listener = Serve(_ => (403, Encoding.UTF8.GetBytes("{\"message\":\"Lisans reddedildi.\"}")));

            // A 403 answer with a JSON message is reported as an invalid licence rather than a
            // network error, and the server's message is passed through.
            var result = await SolteVioCloudService.Instance.ActivateLicenseAsync("ABCD-1234", SecurityService.ComputeSha256("m|u"), "1.0.0");

            Assert.False(result.Success);
            Assert.True(result.IsInvalidLicense);
            Assert.False(result.IsNetworkError);
            Assert.Equal("Lisans reddedildi.", result.Message);
        }
    }
}

/*
 * Talks to a remote HTTP API to check for updates, download and start the update installer, and
 * activate and validate licenses, all through one lazily created instance that shares a single
 * HttpClient. Every API call builds its URL from ResolveBaseUrl, which reads DataService settings,
 * and tries a list of candidate paths in order; a 404 moves on to the next path. Requests go
 * through SendRequestAsync, which turns exceptions and error statuses into an envelope instead of
 * throwing. Successful bodies are read by the Parse methods through lenient getters that accept
 * several alternative property names, inside a "data" object when one is present. For updates the
 * intended sequence is CheckForUpdateAsync, then DownloadUpdateInstallerAsync with that result,
 * then LaunchInstaller with the downloaded path.
 */
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DersProgrami.Models;

namespace DersProgrami.Services
{
    public sealed class SolteVioCloudService
    {
        /// <summary>
        /// Result of SendRequestAsync. StatusCode is 0 and IsNetworkError is true only when no HTTP
        /// response was obtained because an exception was caught.
        /// </summary>
        private sealed class HttpResponseEnvelope
        {
            public bool Success { get; set; }
            public HttpStatusCode StatusCode { get; set; }
            public string? Content { get; set; }
            public string? Message { get; set; }
            public bool IsNetworkError { get; set; }
        }

        /// <summary>
        /// Built by ParseUpdateResponse and then adjusted by CheckForUpdateAsync.
        /// DownloadUpdateInstallerAsync takes it as input and reads DownloadUrl, DownloadFileName,
        /// LatestVersion, PackageSha256 and PackageSizeBytes.
        /// </summary>
        public sealed class UpdateCheckResult
        {
            public bool Success { get; set; }
            public bool IsUpdateAvailable { get; set; }
            public string? CurrentVersion { get; set; }
            public string? LatestVersion { get; set; }
            public string? DownloadUrl { get; set; }
            public string? DownloadFileName { get; set; }
            public string? ReleaseNotes { get; set; }
            public DateTime? PublishedAtUtc { get; set; }
            public string? PackageSha256 { get; set; }
            public long? PackageSizeBytes { get; set; }
            public bool IsMandatory { get; set; }
            public string? MinimumSupportedVersion { get; set; }
            public string? ManifestVersion { get; set; }
            public string? Channel { get; set; }
            public string? Message { get; set; }
            public bool IsNetworkError { get; set; }
        }

        /// <summary>
        /// DownloadedPath is set only on success. PackageSha256 here is the uppercase hex that
        /// Convert.ToHexString produces from the file on disk.
        /// </summary>
        public sealed class UpdateDownloadResult
        {
            public bool Success { get; set; }
            public string? Message { get; set; }
            public string? DownloadedPath { get; set; }
            public string? PackageSha256 { get; set; }
            public long PackageSizeBytes { get; set; }
        }

        /// <summary>
        /// IsInvalidLicense is set when the server answered 400, 401 or 403, or when a received
        /// response parsed as unsuccessful. Transport failures set IsNetworkError instead.
        /// </summary>
        public sealed class LicenseActivationResult
        {
            public bool Success { get; set; }
            public bool IsNetworkError { get; set; }
            public bool IsInvalidLicense { get; set; }
            public string? Message { get; set; }
            public string? LicenseToken { get; set; }
            public string? ActivationId { get; set; }
            public string? MachineHash { get; set; }
            public DateTime? ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Success means a response was received and parsed, and IsValid is the license verdict, so
        /// Success can be true while IsValid is false.
        /// </summary>
        public sealed class LicenseValidationResult
        {
            public bool Success { get; set; }
            public bool IsValid { get; set; }
            public bool IsNetworkError { get; set; }
            public bool IsInvalidLicense { get; set; }
            public string? Message { get; set; }
            public string? MachineHash { get; set; }
            public DateTime? ExpiresUtc { get; set; }
        }

        /// <summary>
        /// Created on first access to Instance, using Lazy's default thread-safe mode.
        /// </summary>
        private static readonly Lazy<SolteVioCloudService> LazyInstance = new(() => new SolteVioCloudService());
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Reused for every request and package download for the lifetime of the singleton.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Settings are read from this instance on each call rather than cached, so a later change
        /// to AppSettings affects the next request.
        /// </summary>
        private readonly DataService dataService = DataService.Instance;

        public static SolteVioCloudService Instance => LazyInstance.Value;

        private SolteVioCloudService()
        {
            // Exceeding this timeout surfaces as TaskCanceledException, which SendRequestAsync
            // reports as a timeout with IsNetworkError set.
            httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SOLTEVIO-OKUL/1.0");
        }

        /// <summary>
        /// Checks the base URL and, when secure verification is on, that it uses HTTPS. It then
        /// tries each candidate manifest path, and the first response that is not a 404 decides the
        /// outcome. A parsed manifest is accepted only if its download URL is absolute, passes
        /// IsTrustedHost and meets the HTTPS rule.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken = default)
        {
            var baseUrl = ResolveBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return new UpdateCheckResult
                {
                    Success = false,
                    Message = "Guncelleme taban adresi gecersiz. Ayarlari kontrol edin."
                };
            }

            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
            {
                return new UpdateCheckResult
                {
                    Success = false,
                    Message = "Guncelleme taban adresi gecersiz."
                };
            }

            var settings = dataService.AppSettings;
            // When settings are null the `?? true` applies, so the HTTPS requirement is enforced
            // by default.
            if ((settings?.EnableSecureUpdateVerification ?? true) && !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return new UpdateCheckResult
                {
                    Success = false,
                    Message = "Guvenli guncelleme icin HTTPS zorunludur."
                };
            }

            // The channel is trimmed, so " beta " becomes "beta", and a blank value falls back to
            // "stable".
            var channel = (settings?.UpdateChannel ?? "stable").Trim();
            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = "stable";
            }

            var configuredManifestPath = (settings?.UpdateManifestPath ?? "/api/client/update-manifest").Trim();
            if (string.IsNullOrWhiteSpace(configuredManifestPath))
            {
                configuredManifestPath = "/api/client/update-manifest";
            }

            // The configured path is tried first, followed by the fixed fallbacks in this order.
            var candidatePaths = new[]
            {
                configuredManifestPath,
                "/api/client/update-check",
                "/api/client/update",
                "/api/update/check"
            };

            // For example, currentVersion "1.2.0" on channel "stable" gives
            // "?product=DersProgrami&currentVersion=1.2.0&channel=stable". A null version is sent
            // as an empty value.
            var query = "?product=DersProgrami&currentVersion=" + Uri.EscapeDataString(currentVersion ?? string.Empty) + "&channel=" + Uri.EscapeDataString(channel);
            foreach (var path in candidatePaths)
            {
                // "api/x" becomes "/api/x". Since ResolveBaseUrl strips trailing slashes, the
                // joined URL has exactly one slash between the two parts.
                var normalizedPath = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
                var response = await SendRequestAsync(HttpMethod.Get, baseUrl + normalizedPath + query, null, cancellationToken).ConfigureAwait(false);
                // A 404 means this path is absent on the server. Any other failure ends the loop
                // immediately.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    continue;
                }

                if (!response.Success)
                {
                    return new UpdateCheckResult
                    {
                        Success = false,
                        Message = response.Message,
                        IsNetworkError = response.IsNetworkError
                    };
                }

                UpdateCheckResult parsed;
                try
                {
                    // A malformed body makes JsonDocument.Parse throw a JsonException, which the
                    // catch below turns into a failure result.
                    parsed = ParseUpdateResponse(response.Content ?? string.Empty, currentVersion, baseUrl);
                }
                catch (JsonException)
                {
                    return new UpdateCheckResult
                    {
                        Success = false,
                        Message = "Guncelleme yaniti okunamadi."
                    };
                }

                // The channel is stamped on every parsed result, including unsuccessful ones.
                parsed.Channel = channel;
                if (!parsed.Success)
                {
                    return parsed;
                }

                // ParseUpdateResponse always fills DownloadUrl, falling back to baseUrl and
                // joining relative paths to it. This therefore fails only when the resulting
                // string is not an absolute URI.
                if (!Uri.TryCreate(parsed.DownloadUrl, UriKind.Absolute, out var downloadUri))
                {
                    parsed.Success = false;
                    parsed.Message = "Guncelleme paketi adresi gecersiz.";
                    return parsed;
                }

                // With an empty TrustedUpdateHostSuffix, any non-empty host passes. Otherwise the
                // host must equal the suffix or end with "." plus the suffix.
                if (!IsTrustedHost(downloadUri.Host, settings?.TrustedUpdateHostSuffix))
                {
                    parsed.Success = false;
                    parsed.Message = "Guncelleme host adresi guvenilir listede degil.";
                    return parsed;
                }

                // The scheme is checked again because the download URL can point to a different
                // host and scheme than the base URL.
                if ((settings?.EnableSecureUpdateVerification ?? true) && !string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    parsed.Success = false;
                    parsed.Message = "Guvenli guncelleme icin indirme URL'si HTTPS olmalidir.";
                    return parsed;
                }

                return parsed;
            }

            // Reached only when every candidate path answered 404.
            return new UpdateCheckResult
            {
                Success = false,
                Message = "soltevio.example guncelleme API uc noktasi bulunamadi."
            };
        }

        /// <summary>
        /// Posts the same JSON body to each candidate path in turn. A 400, 401 or 403 is flagged as
        /// an invalid license; other failures are not.
        /// </summary>
        public async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey, string machineHash, string appVersion, CancellationToken cancellationToken = default)
        {
            var baseUrl = ResolveBaseUrl();
            var candidatePaths = new[]
            {
                "/api/license/activate",
                "/api/lisans/activate"
            };

            // The body is serialized once and reused for every path attempt, so all attempts carry
            // the same requestedAtUtc in round-trip "O" format.
            var requestJson = JsonSerializer.Serialize(new
            {
                product = "DersProgrami",
                appVersion,
                licenseKey,
                machineHash,
                requestedAtUtc = DateTime.UtcNow.ToString("O")
            }, JsonOptions);

            foreach (var path in candidatePaths)
            {
                var response = await SendRequestAsync(HttpMethod.Post, baseUrl + path, requestJson, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    continue;
                }

                if (!response.Success)
                {
                    return new LicenseActivationResult
                    {
                        Success = false,
                        Message = response.Message,
                        IsNetworkError = response.IsNetworkError,
                        IsInvalidLicense = response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden
                    };
                }

                return ParseActivationResponse(response.Content ?? string.Empty, machineHash);
            }

            return new LicenseActivationResult
            {
                Success = false,
                Message = "soltevio.example lisans aktivasyon API uc noktasi bulunamadi."
            };
        }

        /// <summary>
        /// Works like ActivateLicenseAsync but sends the stored license token instead of the key,
        /// and the success body is read by ParseValidationResponse.
        /// </summary>
        public async Task<LicenseValidationResult> ValidateLicenseAsync(string licenseToken, string machineHash, string appVersion, CancellationToken cancellationToken = default)
        {
            var baseUrl = ResolveBaseUrl();
            var candidatePaths = new[]
            {
                "/api/license/validate",
                "/api/lisans/validate"
            };

            var requestJson = JsonSerializer.Serialize(new
            {
                product = "DersProgrami",
                appVersion,
                licenseToken,
                machineHash,
                requestedAtUtc = DateTime.UtcNow.ToString("O")
            }, JsonOptions);

            foreach (var path in candidatePaths)
            {
                var response = await SendRequestAsync(HttpMethod.Post, baseUrl + path, requestJson, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    continue;
                }

                if (!response.Success)
                {
                    return new LicenseValidationResult
                    {
                        Success = false,
                        IsValid = false,
                        Message = response.Message,
                        IsNetworkError = response.IsNetworkError,
                        IsInvalidLicense = response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden
                    };
                }

                return ParseValidationResponse(response.Content ?? string.Empty, machineHash);
            }

            return new LicenseValidationResult
            {
                Success = false,
                IsValid = false,
                Message = "soltevio.example lisans dogrulama API uc noktasi bulunamadi."
            };
        }

        private string ResolveBaseUrl()
        {
            var configured = dataService.AppSettings?.SolteVioApiBaseUrl;
            if (string.IsNullOrWhiteSpace(configured))
            {
                configured = "https://www.soltevio.example";
            }

            var value = configured.Trim();
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value;
            }

            return value.TrimEnd('/');
        }

        /// <summary>
        /// Downloads into a folder beside the appsettings.json data path, after making sure the
        /// chosen file name resolves inside that folder. The body is streamed to disk, then the
        /// SHA-256 is checked first and the size second, and the file is deleted if either does not
        /// match.
        /// </summary>
        public async Task<UpdateDownloadResult> DownloadUpdateInstallerAsync(UpdateCheckResult update, CancellationToken cancellationToken = default)
        {
            if (update == null || string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                return new UpdateDownloadResult { Success = false, Message = "Indirme bilgisi bulunamadi." };
            }

            if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var uri))
            {
                return new UpdateDownloadResult { Success = false, Message = "Indirme URL'si gecersiz." };
            }

            var folderName = dataService.AppSettings?.UpdateDownloadsFolderName;
            if (string.IsNullOrWhiteSpace(folderName))
            {
                folderName = "updates";
            }

            var dataPath = dataService.GetDataPath("appsettings.json");
            // Falls back to the application base directory when GetDirectoryName returns null.
            var dataFolder = Path.GetDirectoryName(dataPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            var folder = Path.Combine(dataFolder, folderName);
            Directory.CreateDirectory(folder);

            // The name comes from DownloadFileName cut to its last segment, then from the last
            // segment of the URL path, then from a name built with LatestVersion. For example, a
            // URL ending in "/files/setup.exe" with no DownloadFileName gives "setup.exe".
            var fileName = update.DownloadFileName;
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileName(fileName);
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileName(uri.LocalPath);
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "SOLTEVIO-OKUL-Setup-" + update.LatestVersion + ".exe";
            }

            var targetPath = Path.Combine(folder, fileName);
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The target's parent directory must equal the download folder, ignoring case. A name
            // such as ".." resolves outside the folder and is rejected before anything is written.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(targetPath)), fullFolder, StringComparison.OrdinalIgnoreCase))
            {
                return new UpdateDownloadResult { Success = false, Message = "Indirme dosya adi gecersiz." };
            }

            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to the file instead of being buffered in memory.
                using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return new UpdateDownloadResult { Success = false, Message = $"Paket indirilemedi: {(int)response.StatusCode} {response.ReasonPhrase}" };
                }

                using (var network = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                using (var file = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await network.CopyToAsync(file, 81920, cancellationToken).ConfigureAwait(false);
                }

                var info = new FileInfo(targetPath);
                var sha256 = ComputeFileSha256(targetPath);

                // The hash is compared only when the manifest supplied one. Case is ignored
                // because the computed hex is uppercase while the manifest may use lowercase.
                if (!string.IsNullOrWhiteSpace(update.PackageSha256) &&
                    !string.Equals(sha256, update.PackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(targetPath);
                    return new UpdateDownloadResult
                    {
                        Success = false,
                        Message = "Indirilen paket hash dogrulamasindan gecemedi."
                    };
                }

                // The size is compared only when the manifest supplied one.
                if (update.PackageSizeBytes.HasValue && info.Length != update.PackageSizeBytes.Value)
                {
                    File.Delete(targetPath);
                    return new UpdateDownloadResult
                    {
                        Success = false,
                        Message = "Indirilen paket boyutu beklenen degerle eslesmiyor."
                    };
                }

                return new UpdateDownloadResult
                {
                    Success = true,
                    Message = "Paket basariyla indirildi ve dogrulandi.",
                    DownloadedPath = targetPath,
                    PackageSha256 = sha256,
                    PackageSizeBytes = info.Length
                };
            }
            catch (Exception ex)
            {
                // Any exception during download or verification, including cancellation, becomes a
                // failure result carrying the exception message.
                return new UpdateDownloadResult { Success = false, Message = "Paket indirme hatasi: " + ex.Message };
            }
        }

        /// <summary>
        /// Opens the file through the shell with UseShellExecute, so the operating system decides
        /// how to run it, and does not wait for it to finish. It returns false with a message when
        /// the path is blank, the file is missing or Process.Start throws.
        /// </summary>
        public bool LaunchInstaller(string installerPath, out string message)
        {
            message = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                {
                    message = "Kurulum dosyasi bulunamadi.";
                    return false;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true
                });

                message = "Kurulum dosyasi baslatildi.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Kurulum baslatilamadi: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the body as a string even for error statuses so that ExtractErrorMessage can pull
        /// a server message from it. The caught exception types never escape this method.
        /// </summary>
        private async Task<HttpResponseEnvelope> SendRequestAsync(HttpMethod method, string url, string? jsonBody, CancellationToken cancellationToken)
        {
            try
            {
                using var request = new HttpRequestMessage(method, url);
                // GET calls pass a null body, so those requests carry no content.
                if (!string.IsNullOrWhiteSpace(jsonBody))
                {
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                }

                using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // The server's own message is preferred. For example, a 503 with an empty body
                    // falls back to "Sunucu hatasi: 503 Service Unavailable".
                    var errorMessage = ExtractErrorMessage(content);
                    return new HttpResponseEnvelope
                    {
                        Success = false,
                        StatusCode = response.StatusCode,
                        Content = content,
                        Message = string.IsNullOrWhiteSpace(errorMessage)
                            ? $"Sunucu hatasi: {(int)response.StatusCode} {response.ReasonPhrase}"
                            : errorMessage,
                        IsNetworkError = false
                    };
                }

                return new HttpResponseEnvelope
                {
                    Success = true,
                    StatusCode = response.StatusCode,
                    Content = content,
                    Message = "OK",
                    IsNetworkError = false
                };
            }
            catch (TaskCanceledException)
            {
                // Covers both the client timeout and cancellation through cancellationToken; both
                // produce the same message.
                return new HttpResponseEnvelope
                {
                    Success = false,
                    StatusCode = (HttpStatusCode)0,
                    Content = string.Empty,
                    Message = "soltevio.example istegi zaman asimina ugradi.",
                    IsNetworkError = true
                };
            }
            catch (HttpRequestException ex)
            {
                // Raised for failures such as name resolution or refused connections, where no
                // HTTP status is available.
                return new HttpResponseEnvelope
                {
                    Success = false,
                    StatusCode = (HttpStatusCode)0,
                    Content = string.Empty,
                    Message = "soltevio.example baglantisi kurulamadi: " + ex.Message,
                    IsNetworkError = true
                };
            }
            catch (Exception ex)
            {
                return new HttpResponseEnvelope
                {
                    Success = false,
                    StatusCode = (HttpStatusCode)0,
                    Content = string.Empty,
                    Message = "soltevio.example ile iletisim hatasi: " + ex.Message,
                    IsNetworkError = true
                };
            }
        }

        /// <summary>
        /// An empty body is parsed as "{}", which gives a successful result whose latest version
        /// equals the current one and whose download URL is the base URL. Each field is taken from
        /// the first alias present with a suitable type; for example, {"version":"2.0"} gives
        /// latestVersion "2.0".
        /// </summary>
        private static UpdateCheckResult ParseUpdateResponse(string json, string currentVersion, string baseUrl)
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = document.RootElement;
            var data = GetDataNode(root);

            var latestVersion = GetString(data, "latestVersion", "version", "latest");
            var downloadUrl = GetString(data, "downloadUrl", "url", "installerUrl");
            var releaseNotes = GetString(data, "releaseNotes", "notes", "changelog", "message");
            var publishedAt = GetDateTime(data, "publishedAtUtc", "publishedAt", "releaseDateUtc");
            var hasUpdate = GetBool(data, "isUpdateAvailable", "updateAvailable", "hasUpdate");
            var packageSha = GetString(data, "packageSha256", "sha256", "hash");
            var packageSize = GetLong(data, "packageSizeBytes", "size", "fileSize");
            var isMandatory = GetBool(data, "isMandatory", "mandatory", "forceUpdate");
            var minimumSupportedVersion = GetString(data, "minimumSupportedVersion", "minimumVersion", "minVersion");
            var downloadFileName = GetString(data, "downloadFileName", "fileName", "installerFileName");
            var manifestVersion = GetString(data, "manifestVersion", "manifestSchema", "schemaVersion");

            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                latestVersion = currentVersion;
            }

            // The server flag and the version comparison are combined with OR. For example,
            // current "1.4.0" and latest "v1.5" normalize to 1.5 > 1.4.0, so an update is
            // reported.
            var resolvedHasUpdate = hasUpdate || IsVersionGreater(latestVersion, currentVersion);

            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                downloadUrl = baseUrl;
            }
            else if (Uri.TryCreate(downloadUrl, UriKind.Relative, out var relative) && !relative.IsAbsoluteUri)
            {
                // Only relative strings get here, because an absolute URL fails TryCreate with
                // UriKind.Relative. "/files/a.exe" becomes baseUrl + "/files/a.exe".
                downloadUrl = baseUrl + "/" + downloadUrl.TrimStart('/');
            }

            return new UpdateCheckResult
            {
                Success = true,
                IsUpdateAvailable = resolvedHasUpdate,
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                DownloadUrl = downloadUrl,
                ReleaseNotes = string.IsNullOrWhiteSpace(releaseNotes) ? "Ayrintili surum notu paylasilmadi." : releaseNotes,
                PublishedAtUtc = publishedAt,
                Message = resolvedHasUpdate ? "Yeni surum bulundu." : "Program guncel.",
                PackageSha256 = packageSha,
                PackageSizeBytes = packageSize,
                IsMandatory = isMandatory,
                MinimumSupportedVersion = minimumSupportedVersion,
                DownloadFileName = downloadFileName,
                ManifestVersion = manifestVersion
            };
        }

        /// <summary>
        /// The message is looked up at the root first and then in data. The success flags are read
        /// from the root or from data.
        /// </summary>
        private static LicenseActivationResult ParseActivationResponse(string json, string localMachineHash)
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = document.RootElement;
            var data = GetDataNode(root);

            var message = GetString(root, "message", "detail");
            if (string.IsNullOrWhiteSpace(message))
            {
                message = GetString(data, "message", "detail");
            }

            var token = GetString(data, "licenseToken", "activationToken", "token");
            var activationId = GetString(data, "activationId", "id");
            var machineHash = GetString(data, "machineHash", "boundMachineHash");
            var expires = GetDateTime(data, "expiresUtc", "expiryUtc", "validUntilUtc");
            var success = GetBool(root, "ok", "success") || GetBool(data, "ok", "success", "isValid", "activated");

            // When the server does not send a machine hash back, the local one is reported
            // instead.
            if (string.IsNullOrWhiteSpace(machineHash))
            {
                machineHash = localMachineHash;
            }

            // Together with the next check, this makes the final Success equal to whether a token
            // is present. {"success":false,"data":{"token":"x"}} succeeds, while {"success":true}
            // with no token fails.
            if (!success)
            {
                success = !string.IsNullOrWhiteSpace(token);
            }

            if (success && string.IsNullOrWhiteSpace(token))
            {
                success = false;
            }

            return new LicenseActivationResult
            {
                Success = success,
                Message = success ? "Lisans aktivasyonu basarili." : (string.IsNullOrWhiteSpace(message) ? "Lisans aktivasyonu reddedildi." : message),
                LicenseToken = token,
                MachineHash = machineHash,
                ExpiresUtc = expires,
                ActivationId = activationId,
                IsNetworkError = false,
                IsInvalidLicense = !success
            };
        }

        /// <summary>
        /// Success is always true here because a response was received and parsed; the license
        /// verdict is carried only in IsValid.
        /// </summary>
        private static LicenseValidationResult ParseValidationResponse(string json, string localMachineHash)
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = document.RootElement;
            var data = GetDataNode(root);

            // The root is checked for ok, success and isValid, and data for isValid, valid and
            // success. Within each node, the first of those names that is present with a boolean
            // value decides.
            var valid = GetBool(root, "ok", "success", "isValid") || GetBool(data, "isValid", "valid", "success");
            var message = GetString(root, "message", "detail");
            if (string.IsNullOrWhiteSpace(message))
            {
                message = GetString(data, "message", "detail");
            }

            var machineHash = GetString(data, "machineHash", "boundMachineHash");
            if (string.IsNullOrWhiteSpace(machineHash))
            {
                machineHash = localMachineHash;
            }

            var expiresUtc = GetDateTime(data, "expiresUtc", "expiryUtc", "validUntilUtc");

            return new LicenseValidationResult
            {
                Success = true,
                IsValid = valid,
                Message = valid ? "Lisans dogrulamasi basarili." : (string.IsNullOrWhiteSpace(message) ? "Lisans gecersiz." : message),
                MachineHash = machineHash,
                ExpiresUtc = expiresUtc,
                IsNetworkError = false,
                IsInvalidLicense = !valid
            };
        }

        /// <summary>
        /// Looks for message, error or detail at the root, then in data. JSON without any of these
        /// returns empty, so SendRequestAsync falls back to its status text. A body that is not
        /// JSON is returned as its first 256 characters.
        /// </summary>
        private static string ExtractErrorMessage(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            try
            {
                using var document = JsonDocument.Parse(content);
                var root = document.RootElement;
                var data = GetDataNode(root);
                var message = GetString(root, "message", "error", "detail");
                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }

                return GetString(data, "message", "error", "detail");
            }
            catch
            {
                return content.Length <= 256 ? content : content[..256];
            }
        }

        /// <summary>
        /// Returns "data" only when it is an object, so flat and wrapped responses are read alike.
        /// Fields on the root are then invisible through the returned node, which is why callers
        /// query root separately.
        /// </summary>
        private static JsonElement GetDataNode(JsonElement root)
        {
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                return data;
            }

            return root;
        }

        /// <summary>
        /// Returns the first alias whose value is a JSON string. Numbers and other kinds are
        /// skipped, and a non-object node gives an empty string.
        /// </summary>
        private static string GetString(JsonElement node, params string[] names)
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            foreach (var name in names)
            {
                if (node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString() ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The first alias that is present with a true, false or parseable string value decides,
        /// and "True" and "false" parse without regard to case. Numbers, null and unparseable
        /// strings move on to the next alias; for example, {"ok":"yes","success":true} returns
        /// true.
        /// </summary>
        private static bool GetBool(JsonElement node, params string[] names)
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var name in names)
            {
                if (!node.TryGetProperty(name, out var value))
                {
                    continue;
                }

                if (value.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (value.ValueKind == JsonValueKind.False)
                {
                    return false;
                }

                if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
                {
                    return parsed;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads only string values and parses them with the current culture. AssumeUniversal
        /// treats a time with no offset as UTC, and AdjustToUniversal shifts one with an offset, so
        /// "+03:00" moves back three hours.
        /// </summary>
        private static DateTime? GetDateTime(JsonElement node, params string[] names)
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var name in names)
            {
                if (node.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(value.GetString(), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts a number that fits in Int64 or a numeric string. A fractional value such as 12.5
        /// fails TryGetInt64 and the next alias is tried.
        /// </summary>
        private static long? GetLong(JsonElement node, params string[] names)
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var name in names)
            {
                if (node.TryGetProperty(name, out var value))
                {
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
                    {
                        return number;
                    }

                    if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed))
                    {
                        return parsed;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 64 uppercase hex characters, which the download check compares while ignoring
        /// case.
        /// </summary>
        private static string ComputeFileSha256(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Both sides are trimmed and lowercased, and a leading dot on the suffix is dropped. With
        /// suffix "a.b", the hosts "a.b" and "cdn.a.b" match but "xa.b" does not.
        /// </summary>
        private static bool IsTrustedHost(string host, string? trustedSuffix)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(trustedSuffix))
            {
                return true;
            }

            var normalizedHost = host.Trim().ToLowerInvariant();
            var suffix = trustedSuffix.Trim().TrimStart('.').ToLowerInvariant();
            return normalizedHost == suffix || normalizedHost.EndsWith("." + suffix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares as System.Version when both values parse after normalization. Otherwise any
        /// difference counts as greater, so "1.2-beta" against "1.2" returns true.
        /// </summary>
        private static bool IsVersionGreater(string candidate, string baseline)
        {
            var normalizedCandidate = NormalizeVersion(candidate);
            var normalizedBaseline = NormalizeVersion(baseline);

            if (Version.TryParse(normalizedCandidate, out var left) && Version.TryParse(normalizedBaseline, out var right))
            {
                return left > right;
            }

            return !string.Equals(candidate, baseline, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes at most one leading "v" or "V", so "V2.1" becomes "2.1".
        /// </summary>
        private static string NormalizeVersion(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized[1..];
            }

            return normalized;
        }
    }
}

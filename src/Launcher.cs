/*
 * Brings a local install directory into line with a remote JSON manifest. GameManifestConverter
 * turns loosely shaped manifest JSON into file entries, each holding a backslash relative path, a
 * hash and a size. PatcherEngine works on those entries in stages. FetchRemoteManifestAsync
 * downloads the manifest, and ScanAndDetermineDownloadsAsync compares each entry with the disk to
 * pick the files to fetch. DownloadAndApplyFilesAsync writes those files through temporary files,
 * and CleanOrphanedFiles deletes unlisted files. The scan and the download resolve every manifest
 * path through TryResolveInstallPath before touching the disk, so a path cannot step outside the
 * install directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher
{
    /// <summary>
    /// Shape of the optional "alert" object in a manifest; the converter reads it with the caller's
    /// serializer options.
    /// </summary>
    public class AlertInfo
    {
        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("block_launch")]
        public bool BlockLaunch { get; set; }
    }

    public class ManifestFileEntry
    {
        [JsonPropertyName("relative_path")]
        public string RelativePath { get; set; } = string.Empty;

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("size_bytes")]
        public long SizeBytes { get; set; }

        /// <summary>
        /// Scan comparisons go through this property rather than Sha256, so they compare the same
        /// value on both the local and the remote side.
        /// </summary>
        [JsonIgnore]
        public string EffectiveHash => Sha256;
    }

    public class LauncherConfig
    {
        [JsonPropertyName("install_directory")]
        public string InstallDirectory { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reads manifests whose key names and file-list layout vary, and writes them back in one fixed
    /// snake_case layout with "files" as an array. Output from Write can therefore be read again by
    /// Read.
    /// </summary>
    public class GameManifestConverter : JsonConverter<GameManifest>
    {
        public override GameManifest Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Parsing into a JsonDocument allows random-access TryGetProperty lookups instead of a
            // forward-only reader walk.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            var manifest = new GameManifest();

            if (root.TryGetProperty("launcher_version", out var launcherVersion))
                manifest.LauncherVersion = launcherVersion.GetString() ?? string.Empty;
            // "version" is only a fallback. For example,
            // {"launcher_version":"2.1","version":"1.0"} yields "2.1", and "version" is used only
            // when the first key is absent, null or empty.
            if (root.TryGetProperty("version", out var version) && string.IsNullOrEmpty(manifest.LauncherVersion))
                manifest.LauncherVersion = version.GetString() ?? string.Empty;
            if (root.TryGetProperty("launcher_download_url", out var launcherDownloadUrl))
                manifest.LauncherDownloadUrl = launcherDownloadUrl.GetString() ?? string.Empty;
            // The fallback executable name applies only when the key is present with a JSON null.
            // A missing key leaves whatever default GameManifest sets.
            if (root.TryGetProperty("executable", out var exec))
                manifest.Executable = exec.GetString() ?? "Turf Kings.exe";
            if (root.TryGetProperty("patch_notes", out var patchNotes))
                manifest.PatchNotes = patchNotes.GetString() ?? string.Empty;
            // Same precedence as the version keys: the snake_case "patch_notes" wins, and the
            // camelCase key fills in only when the first one gave nothing.
            if (root.TryGetProperty("patchNotes", out var camelCasePatchNotes) && string.IsNullOrEmpty(manifest.PatchNotes))
                manifest.PatchNotes = camelCasePatchNotes.GetString() ?? string.Empty;

            if (root.TryGetProperty("alert", out var alertEl) && alertEl.ValueKind == JsonValueKind.Object)
            {
                // Any non-object value for "alert" is ignored rather than failing the whole
                // manifest.
                manifest.Alert = JsonSerializer.Deserialize<AlertInfo>(alertEl.GetRawText(), options);
            }

            if (root.TryGetProperty("screenshots", out var screenshots) && screenshots.ValueKind == JsonValueKind.Array)
            {
                // Non-string items and blank strings are dropped, so the list holds only usable
                // entries.
                foreach (var item in screenshots.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var href = item.GetString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(href))
                            manifest.Screenshots.Add(href);
                    }
                }
            }

            // "files" may be an object keyed by path or an array of entry objects, and any other
            // JSON kind leaves the list empty.
            if (root.TryGetProperty("files", out var filesElement))
            {
                if (filesElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in filesElement.EnumerateObject())
                    {
                        // In the object form the key becomes the default path, and a path-like
                        // property inside the entry can override it. For example,
                        // {"Data/a.bin":{"sha256":"..","size":10}} gives RelativePath
                        // "Data\\a.bin" with size 10.
                        var fileEntry = ParseEntryObject(prop.Value, prop.Name);

                        if (!string.IsNullOrWhiteSpace(fileEntry.RelativePath))
                            manifest.Files.Add(fileEntry);
                    }
                }
                else if (filesElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in filesElement.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            // Array entries have no key to fall back on, so an entry without a
                            // path-like property ends up with an empty path and is skipped below.
                            var fileEntry = ParseEntryObject(item, string.Empty);
                            if (!string.IsNullOrWhiteSpace(fileEntry.RelativePath))
                                manifest.Files.Add(fileEntry);
                        }
                    }
                }
            }

            return manifest;
        }

        /// <summary>
        /// Classifies each property by keywords in its lowercased name, and a later matching
        /// property overwrites an earlier one. Hash keywords are tested first, then size, then
        /// path. So "file_hash" counts as a hash and "file_size" as a size, even though both
        /// contain "file".
        /// </summary>
        private static ManifestFileEntry ParseEntryObject(JsonElement el, string defaultPath)
        {
            var entry = new ManifestFileEntry();
            string path = defaultPath;
            string hash = string.Empty;
            long size = 0;

            foreach (var prop in el.EnumerateObject())
            {
                string keyLower = prop.Name.ToLowerInvariant();

                if (keyLower.Contains("sha256") || keyLower.Contains("hash") || keyLower == "checksum")
                {
                    // A hash given as a non-string value is ignored and leaves the hash empty.
                    if (prop.Value.ValueKind == JsonValueKind.String)
                        hash = prop.Value.GetString() ?? string.Empty;
                }
                else if (keyLower.Contains("size") || keyLower.Contains("bytes") || keyLower == "length")
                {
                    // Sizes are accepted as JSON numbers or numeric strings, and anything
                    // unparsable keeps 0. The scan treats a size of 0 as "size unknown".
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt64(out var sizeValue))
                        size = sizeValue;
                    else if (prop.Value.ValueKind == JsonValueKind.String && long.TryParse(prop.Value.GetString(), out var parsedSize))
                        size = parsedSize;
                }
                else if (keyLower.Contains("path") || keyLower.Contains("name") || keyLower.Contains("file") || keyLower == "url")
                {
                    if (prop.Value.ValueKind == JsonValueKind.String)
                    {
                        var pathValue = prop.Value.GetString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(pathValue))
                            path = pathValue;
                    }
                }
            }

            // Paths are normalized to backslashes with no leading separator, so "/Data/level1.bin"
            // becomes "Data\\level1.bin". The scan's lookups and CleanOrphanedFiles compare
            // against this form.
            entry.RelativePath = path.Replace('/', '\\').TrimStart('\\', '/');
            entry.Sha256 = hash;
            entry.SizeBytes = size;
            return entry;
        }

        public override void Write(Utf8JsonWriter writer, GameManifest value, JsonSerializerOptions options)
        {
            // Every string field is always written, and only "alert" is left out when null.
            writer.WriteStartObject();
            writer.WriteString("launcher_version", value.LauncherVersion);
            writer.WriteString("launcher_download_url", value.LauncherDownloadUrl);
            writer.WriteString("executable", value.Executable);
            writer.WriteString("patch_notes", value.PatchNotes);

            if (value.Alert != null)
            {
                writer.WritePropertyName("alert");
                JsonSerializer.Serialize(writer, value.Alert, options);
            }

            writer.WritePropertyName("screenshots");
            JsonSerializer.Serialize(writer, value.Screenshots, options);

            writer.WriteStartArray("files");
            foreach (var file in value.Files)
            {
                writer.WriteStartObject();
                // Converts back to forward slashes, so "Data\\level1.bin" is stored as
                // "Data/level1.bin" and Read normalizes it again.
                writer.WriteString("relative_path", file.RelativePath.Replace('\\', '/'));
                writer.WriteString("sha256", file.Sha256);
                writer.WriteNumber("size_bytes", file.SizeBytes);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }


    /// <summary>
    /// Snapshot of download progress. A new instance is built for each report, so a report queued
    /// to another thread keeps its own values.
    /// </summary>
    public class PatchProgressReport
    {
        public string CurrentOperation { get; set; } = string.Empty;

        public int FilesFinished { get; set; }

        public int TotalFiles { get; set; }

        public long BytesDownloaded { get; set; }

        public long TotalBytesToDownload { get; set; }

        /// <summary>
        /// Either a 0 to 100 byte ratio or, when no sizes are known, a ratio of finished files.
        /// </summary>
        public double Percentage { get; set; }
    }

    /// <summary>
    /// Holds the remote URLs and the install root used by each stage. The install root is always
    /// stored as an absolute path, which the prefix check in TryResolveInstallPath relies on.
    /// </summary>
    public class PatcherEngine
    {
        private readonly string _manifestUrl;
        private readonly string _assetBaseUrl;
        private string _installDirectory;
        private readonly int _maxConcurrentDownloads;
        private readonly HttpClient _httpClient;

        public PatcherEngine(string manifestUrl, string assetBaseUrl, string installDirectory, int maxConcurrentDownloads = 4)
        {
            _manifestUrl = manifestUrl;
            // A trailing slash lets file paths be appended directly, so a base of ".../assets"
            // becomes ".../assets/" and "Data/x.bin" joins after it.
            _assetBaseUrl = assetBaseUrl.EndsWith("/") ? assetBaseUrl : assetBaseUrl + "/";
            _installDirectory = Path.GetFullPath(installDirectory);
            _maxConcurrentDownloads = maxConcurrentDownloads;
            // Compressed responses are decoded transparently, so the bytes written to disk are the
            // ones the manifest hashes describe.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All
            };
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(45)
            };
        }

        /// <summary>
        /// Resolves the new root to a full path and creates it if missing. Later scans, downloads
        /// and cleanup all use this root.
        /// </summary>
        public void UpdateInstallDirectory(string newDirectory)
        {
            _installDirectory = Path.GetFullPath(newDirectory);
            if (!Directory.Exists(_installDirectory))
            {
                Directory.CreateDirectory(_installDirectory);
            }
        }

        public async Task<GameManifest> FetchRemoteManifestAsync(CancellationToken cancellationToken = default)
        {
            // The tick-based query value makes each request URL unique, and together with the
            // no-cache headers this keeps intermediate caches from serving an old manifest.
            string bypassUrl = $"{_manifestUrl}?nocache={DateTime.UtcNow.Ticks}";
            using var request = new HttpRequestMessage(HttpMethod.Get, bypassUrl);
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            response.EnsureSuccessStatusCode();

            string jsonStr = await response.Content.ReadAsStringAsync(cancellationToken);
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            // A JSON null body deserializes to null and is turned into an exception here, so
            // callers never receive a null manifest.
            return JsonSerializer.Deserialize<GameManifest>(jsonStr, options)
                ?? throw new InvalidOperationException("Failed to parse manifest JSON.");
        }

        /// <summary>
        /// Returns the remote entries whose file on disk is missing, has the wrong size or has the
        /// wrong hash. The checks run cheapest first, and hashing the file is the last resort.
        /// Setting forceFullScan ignores the local record and hashes every file that passes the
        /// size check.
        /// </summary>
        public async Task<List<ManifestFileEntry>> ScanAndDetermineDownloadsAsync(
            GameManifest remoteManifest, 
            IProgress<string>? progress = null, 
            CancellationToken cancellationToken = default,
            bool forceFullScan = false)
        {
            var downloads = new List<ManifestFileEntry>();
            if (remoteManifest.Files == null || remoteManifest.Files.Count == 0) return downloads;

            // The lookup is case-insensitive and keyed by path, so duplicate paths collapse and
            // the last entry wins. The total shown in progress messages counts these unique paths.
            var remoteFileLookup = new Dictionary<string, ManifestFileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in remoteManifest.Files)
            {
                if (string.IsNullOrWhiteSpace(file.RelativePath)) continue;
                remoteFileLookup[file.RelativePath] = file;
            }

            var localFileLookup = new Dictionary<string, ManifestFileEntry>(StringComparer.OrdinalIgnoreCase);
            string localManifestPath = Path.Combine(_installDirectory, "local_manifest.json");
            // The local record lets files skip hashing. If it cannot be read or parsed, it is
            // discarded and the scan falls back to hashing.
            if (!forceFullScan && File.Exists(localManifestPath))
            {
                try
                {
                    string localJson = await File.ReadAllTextAsync(localManifestPath, cancellationToken);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var localManifest = JsonSerializer.Deserialize<GameManifest>(localJson, options);
                    if (localManifest?.Files != null)
                    {
                        foreach (var file in localManifest.Files)
                        {
                            if (!string.IsNullOrWhiteSpace(file.RelativePath))
                                localFileLookup[file.RelativePath] = file;
                        }
                    }
                }
                catch { localFileLookup.Clear(); }
            }

            int current = 0;
            int total = remoteFileLookup.Count;

            foreach (var pair in remoteFileLookup)
            {
                cancellationToken.ThrowIfCancellationRequested();
                current++;

                string relativePath = pair.Key;
                var remoteTarget = pair.Value;
                // Entries that resolve outside the install directory are skipped silently here,
                // but they still count toward the progress numbers.
                if (!TryResolveInstallPath(relativePath, out string fullDiskPath)) continue;

                progress?.Report($"Verifying ({current}/{total}): {Path.GetFileName(relativePath)}");

                if (!File.Exists(fullDiskPath))
                {
                    downloads.Add(remoteTarget);
                    continue;
                }

                var fileInfo = new FileInfo(fullDiskPath);
                // A remote size of 0 means the size is unknown, so the size check is skipped. For
                // example, a 1,000-byte file listed at 1,024 bytes is queued without hashing.
                if (remoteTarget.SizeBytes > 0)
                {
                    if (fileInfo.Length != remoteTarget.SizeBytes)
                    {
                        downloads.Add(remoteTarget);
                        continue;
                    }
                }

                // When the recorded hash and size for this path match the remote entry, the file
                // is accepted without being read.
                if (!forceFullScan && localFileLookup.TryGetValue(relativePath, out var localState))
                {
                    if (string.Equals(localState.EffectiveHash, remoteTarget.EffectiveHash, StringComparison.OrdinalIgnoreCase) &&
                        localState.SizeBytes == remoteTarget.SizeBytes)
                    {
                        continue;
                    }
                }

                // Without a remote hash there is nothing to verify against, so a file that exists
                // and has the right size is kept.
                if (string.IsNullOrWhiteSpace(remoteTarget.EffectiveHash)) continue;

                // Hashing runs on the thread pool so that large files do not block the caller's
                // thread.
                string diskHash = await Task.Run(() => ComputeSha256(fullDiskPath), cancellationToken);
                if (!string.Equals(diskHash, remoteTarget.EffectiveHash, StringComparison.OrdinalIgnoreCase))
                {
                    downloads.Add(remoteTarget);
                }
            }

            return downloads;
        }

        public async Task DownloadAndApplyFilesAsync(
            List<ManifestFileEntry> filesToDownload, 
            IProgress<PatchProgressReport>? progress = null, 
            CancellationToken cancellationToken = default)
        {
            // The expected byte total comes from the manifest sizes. Entries listed with a size of
            // 0 add nothing, so the byte count can exceed this total, which is why the percentage
            // is clamped below.
            long totalBytesToDownload = filesToDownload.Sum(f => f.SizeBytes);
            long totalBytesDownloaded = 0;
            int filesFinished = 0;

            foreach (var file in filesToDownload)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each path segment is escaped separately so the slashes stay as separators. For
                // example, "Data\\my file.bin" becomes "Data/my%20file.bin".
                string relativeUrlPath = file.RelativePath.Replace('\\', '/').TrimStart('/');
                string urlEncodedPath = string.Join("/", relativeUrlPath.Split('/').Select(Uri.EscapeDataString));
                string sourceUrl = _assetBaseUrl + urlEncodedPath;
                // Unlike the scan, a download with an escaping path throws, which stops the
                // remaining files.
                if (!TryResolveInstallPath(file.RelativePath, out string destinationPath))
                {
                    throw new InvalidOperationException($"Manifest path is outside the install directory: {file.RelativePath}");
                }
                string? destinationDir = Path.GetDirectoryName(destinationPath);

                if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                // Data goes to a sibling temporary file first, so a failed or cancelled download
                // never reaches the final move and leaves the existing file in place.
                string tempFilePath = destinationPath + ".patchtmp";

                // Reading only the headers before streaming avoids buffering whole files in
                // memory.
                using (var response = await _httpClient.GetAsync(sourceUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();

                    await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                    byte[] buffer = new byte[81920];
                    int bytesRead;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                        Interlocked.Add(ref totalBytesDownloaded, bytesRead);

                        // With 200 bytes expected and 50 received, this gives 25%. When no sizes
                        // are known, it uses finished files instead, for example 1 of 4 finished
                        // gives 25%.
                        double currentPercent = totalBytesToDownload > 0
                            ? (double)totalBytesDownloaded / totalBytesToDownload * 100.0
                            : (double)filesFinished / filesToDownload.Count * 100.0;

                        progress?.Report(new PatchProgressReport
                        {
                            Percentage = Math.Clamp(currentPercent, 0.0, 100.0),
                            CurrentOperation = $"Downloading {Path.GetFileName(file.RelativePath)}",
                            FilesFinished = filesFinished,
                            TotalFiles = filesToDownload.Count,
                            BytesDownloaded = totalBytesDownloaded,
                            TotalBytesToDownload = totalBytesToDownload
                        });
                    }
                }

                // File.Move without an overwrite flag throws if the target exists, so the old file
                // is deleted first.
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
                File.Move(tempFilePath, destinationPath);

                filesFinished++;
            }
        }

        /// <summary>
        /// Deletes every file under the install root whose relative path is not in the manifest,
        /// unless a name rule below protects it. Files that cannot be deleted are left in place
        /// without an error.
        /// </summary>
        public void CleanOrphanedFiles(GameManifest manifest)
        {
            var validFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in manifest.Files)
            {
                if (!string.IsNullOrWhiteSpace(f.RelativePath))
                    validFiles.Add(f.RelativePath);
            }

            // Files named after the running executable are protected. If no process path is
            // available, the name is empty, every file name starts with it, and nothing is
            // deleted.
            string? currentExeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty);
            var protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "local_manifest.json",
                "Launcher.new",
                "app.ico",
                "launcher.log",
                "launcher_crash.log",
                "launcher_config.json",
                "UnityCrashHandler64.exe"
            };

            if (!Directory.Exists(_installDirectory)) return;

            var allFiles = Directory.GetFiles(_installDirectory, "*", SearchOption.AllDirectories);
            foreach (var diskFile in allFiles)
            {
                string fileName = Path.GetFileName(diskFile);

                if (protectedFiles.Contains(fileName) ||
                    fileName.StartsWith(currentExeName, StringComparison.OrdinalIgnoreCase) ||
                    fileName.StartsWith("Launcher", StringComparison.OrdinalIgnoreCase) ||
                    fileName.StartsWith("TurfKingsLauncher", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string ext = Path.GetExtension(fileName).ToLowerInvariant();
                // Runtime metadata and debug symbol files are kept even though manifests do not
                // list them.
                if (fileName.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase) || ext == ".pdb")
                {
                    continue;
                }

                if (ext == ".dll" && (fileName.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ||
                                      fileName.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase) ||
                                      fileName.StartsWith("WindowsBase", StringComparison.OrdinalIgnoreCase) ||
                                      fileName.StartsWith("Presentation", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The relative path is normalized the same way as manifest paths, so "Data/a.bin"
                // on disk matches the entry "Data\\a.bin" regardless of case.
                string relativePath = Path.GetRelativePath(_installDirectory, diskFile).Replace('/', '\\').TrimStart('\\');
                if (!validFiles.Contains(relativePath))
                {
                    try
                    {
                        File.Delete(diskFile);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Combines the path with the root and canonicalizes it, so ".." segments are resolved
        /// before the check. The separator appended to the root stops a sibling such as
        /// "C:\\Games\\AppX" from matching the root "C:\\Games\\App". For example,
        /// "..\\Other\\a.dll" resolves to "C:\\Games\\Other\\a.dll" and returns false.
        /// </summary>
        private bool TryResolveInstallPath(string relativePath, out string fullPath)
        {
            fullPath = Path.GetFullPath(Path.Combine(_installDirectory, relativePath));
            string root = Path.EndsInDirectorySeparator(_installDirectory)
                ? _installDirectory
                : _installDirectory + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Streams the file rather than loading it whole and returns 64 lowercase hex characters.
        /// Callers compare hashes without regard to case, so upper-case manifest hashes also match.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
            byte[] hashBytes = sha256.ComputeHash(stream);
            return BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}

/*
 * The window picks an install directory from a JSON config beside the launcher, or from a default
 * folder that it then saves, and hands that directory to a PatcherEngine. When the window loads,
 * and again on repair, folder change or retry, StartUpdateWorkflowAsync runs in stages: it fetches
 * the remote manifest, shows its alert, notes and screenshots, and may download a newer launcher.
 * It then scans local files, downloads the outdated ones, cleans orphaned files and writes the
 * manifest as a local cache. _isPatching keeps runs from overlapping, and _isReadyToLaunch decides
 * whether the action button launches the game or runs the workflow again. A dispatcher timer
 * cycles through the manifest's screenshot URLs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GameLauncher
{
    /// <summary>
    /// The attribute makes System.Text.Json use GameManifestConverter for this type, so that
    /// converter decides the JSON shape read from the server and written to local_manifest.json,
    /// not these property names.
    /// </summary>
    [JsonConverter(typeof(GameManifestConverter))]
    public class GameManifest
    {
        /// <summary>
        /// Read-only alias with no storage of its own, so Version and LauncherVersion always return
        /// the same string.
        /// </summary>
        public string Version => LauncherVersion;

        public string LauncherVersion { get; set; } = string.Empty;
        public string LauncherDownloadUrl { get; set; } = string.Empty;
        /// <summary>
        /// OnActionButtonClick launches this name, and uses the same literal when no manifest has
        /// been fetched yet.
        /// </summary>
        public string Executable { get; set; } = "BririRix.exe";
        public string PatchNotes { get; set; } = string.Empty;
        /// <summary>
        /// Each entry becomes a Uri built with UriKind.RelativeOrAbsolute in LoadScreenshot; an
        /// entry that fails to parse or load is skipped without a message.
        /// </summary>
        public List<string> Screenshots { get; set; } = new();
        /// <summary>
        /// A null Alert, or one with Active false, collapses the banner; when present, Type,
        /// Message and BlockLaunch drive the banner and the maintenance stop.
        /// </summary>
        public AlertInfo? Alert { get; set; }
        /// <summary>
        /// The workflow stops with an error when this list is null or empty, or when no entry has a
        /// non-blank RelativePath.
        /// </summary>
        public List<ManifestFileEntry> Files { get; set; } = new();
    }

    public partial class MainWindow : Window
    {
        private const string RemoteManifestUrl = "https://patch-server.example/patcher/manifest.json";
        private const string RemoteAssetBaseUrl = "https://patch-server.example/patcher/files/";
        private const string DiscordInviteUrl = "https://discord.gg/exampleinvite";
        /// <summary>
        /// Compared by plain string inequality, so any difference triggers a launcher download,
        /// including a server value that is older, such as "1.0.9", or one with trailing spaces.
        /// </summary>
        private const string CurrentLauncherVersion = "1.1.0";

        /// <summary>
        /// Holds a full path. Only the browse handler changes it, and it then also saves the config
        /// and updates _patcher.
        /// </summary>
        private string _installDirectory;
        /// <summary>
        /// Built once with the startup directory. Later folder changes reach it through
        /// UpdateInstallDirectory, not through a new instance.
        /// </summary>
        private readonly PatcherEngine _patcher;
        private readonly DispatcherTimer _carouselTimer;
        /// <summary>
        /// Each workflow run disposes the previous source and creates a new one, so its token
        /// belongs to that run alone.
        /// </summary>
        private CancellationTokenSource? _patchCts;
        /// <summary>
        /// Stage 1 sets this. A failed fetch leaves it unchanged, so offline play uses the last
        /// manifest, or null on a first run.
        /// </summary>
        private GameManifest? _currentRemoteManifest;
        /// <summary>
        /// After a fetch this field refers to the manifest's own Screenshots list, not a copy.
        /// </summary>
        private List<string> _screenshotUrls = new();
        private int _currentScreenshotIndex = 0;
        /// <summary>
        /// Re-entrancy guard. It is set at the start of a workflow run and cleared on each of its
        /// exits except the launcher self-update return.
        /// </summary>
        private bool _isPatching = false;
        /// <summary>
        /// Selects the mode of ActionButton: true launches the game, false runs the update workflow
        /// again.
        /// </summary>
        private bool _isReadyToLaunch = false;

        public MainWindow()
        {
            // Must run first, because the lines after it write to named controls from the XAML.
            InitializeComponent();

            _installDirectory = ResolveInstallDirectory();
            InstallPathDisplay.Text = _installDirectory;

            // The directory has to be resolved before this line, because the engine takes it at
            // construction.
            _patcher = new PatcherEngine(RemoteManifestUrl, RemoteAssetBaseUrl, _installDirectory, 4);

            _carouselTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // NextScreenshot stops and restarts the timer itself, so every change of image,
            // automatic or manual, gets a full five seconds before the next one.
            _carouselTimer.Tick += (s, e) => NextScreenshot();

            // The workflow starts from Loaded rather than from the constructor, so it runs once
            // the window's controls are loaded.
            Loaded += OnWindowLoaded;
        }

        private static string GetConfigFilePath()
        {
            // Environment.ProcessPath can be null; the blank check below then falls back to the
            // application's base directory.
            string? baseDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                baseDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            return Path.Combine(baseDir, "launcher_config.json");
        }

        /// <summary>
        /// A config path is used only when the file parses and InstallDirectory is non-blank.
        /// GetFullPath resolves a relative value against the current working directory, and the
        /// folder is created if it is missing. Any exception, whether bad JSON or a failed create,
        /// falls through to the default. For example, with a system directory under C:\, the
        /// default becomes C:\Games plus the game folder. If that cannot be created, a folder under
        /// local application data is used instead.
        /// </summary>
        private static string ResolveInstallDirectory()
        {
            string configPath = GetConfigFilePath();

            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    var customConfig = System.Text.Json.JsonSerializer.Deserialize<LauncherConfig>(json);

                    if (customConfig != null && !string.IsNullOrWhiteSpace(customConfig.InstallDirectory))
                    {
                        string resolvedPath = Path.GetFullPath(customConfig.InstallDirectory);
                        if (!Directory.Exists(resolvedPath))
                        {
                            Directory.CreateDirectory(resolvedPath);
                        }
                        // A path taken from the config is returned without being saved again, so
                        // the file keeps the user's original text.
                        return resolvedPath;
                    }
                }
                catch
                {
                    // Ignore config parse errors, fall back to standard default path
                }
            }

            // Default fallback to reliable hardcoded standard directory
            string rootDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            string standardPath = Path.Combine(rootDrive, "Games", "BririRix");

            try
            {
                if (!Directory.Exists(standardPath))
                {
                    Directory.CreateDirectory(standardPath);
                }
            }
            catch
            {
                // Fallback to standard local App data if the games folder cannot be created
                standardPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BririRix");
                if (!Directory.Exists(standardPath))
                {
                    Directory.CreateDirectory(standardPath);
                }
            }

            // Saving the default means later starts take the config branch. It also replaces a
            // config file that could not be parsed.
            SaveConfiguredDirectory(standardPath);
            return Path.GetFullPath(standardPath);
        }

        /// <summary>
        /// Writes indented JSON to the file beside the launcher. Failures are ignored, so the
        /// caller still uses the directory for this session even if it is not saved.
        /// </summary>
        private static void SaveConfiguredDirectory(string directory)
        {
            try
            {
                string configPath = GetConfigFilePath();
                var config = new LauncherConfig
                {
                    InstallDirectory = Path.GetFullPath(directory)
                };
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                string json = System.Text.Json.JsonSerializer.Serialize(config, options);
                File.WriteAllText(configPath, json);
            }
            catch
            {
                // Ignore save errors
            }
        }

        private async void OnBrowseFolderButtonClick(object sender, RoutedEventArgs e)
        {
            // This is a second guard: StartUpdateWorkflowAsync already disables BrowseFolderButton
            // for the length of a run.
            if (_isPatching)
            {
                MessageBox.Show("Cannot change install directory while an update or verification is in progress.", "Action Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new OpenFolderDialog
            {
                Title = "Select BririRix Installation Directory",
                InitialDirectory = _installDirectory,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) == true)
            {
                // The path is normalized so that the comparison at the equality check below and
                // the saved config both use full paths.
                string selectedDirectory = Path.GetFullPath(dialog.FolderName);

                // OneDrive warning logic
                if (selectedDirectory.IndexOf("onedrive", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The check is a case-insensitive substring match anywhere in the full path,
                    // so any parent folder with that name triggers the warning. Answering No
                    // leaves the current directory untouched.
                    var result = MessageBox.Show(
                        "You have selected a folder inside OneDrive.\nOneDrive sync can lock game files during updates or execution.\n\nAre you sure you want to install here?",
                        "OneDrive Warning",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Picking the same folder, ignoring case, changes nothing and starts no rescan.
                if (!string.Equals(_installDirectory, selectedDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    _installDirectory = selectedDirectory;
                    InstallPathDisplay.Text = _installDirectory;
                    SaveConfiguredDirectory(_installDirectory);

                    // The patcher is pointed at the new folder before the forced full scan, so the
                    // scan checks the new location and not the old one.
                    _patcher.UpdateInstallDirectory(_installDirectory);
                    await StartUpdateWorkflowAsync(forceFullScan: true);
                }
            }
        }

        /// <summary>
        /// Because this handler is async void, an exception escaping the workflow is raised on the
        /// dispatcher and reaches the application-level unhandled-exception handlers.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // 1. Auto-create desktop shortcut
            ProcessUtility.CreateDesktopShortcut("BririRix");

            // 2. Begin game update workflow
            await StartUpdateWorkflowAsync(forceFullScan: false);
        }

        /// <summary>
        /// Runs the five stages in order, and each stage can end the run early. The cases are:
        /// fetch failure (offline), an empty manifest or one with no paths, maintenance block,
        /// launcher self-update, scan error, download error, and finalize error. Each failure path
        /// sets its own button states and clears _isPatching before returning. forceFullScan only
        /// changes the status text and is passed on to the scan.
        /// </summary>
        private async Task StartUpdateWorkflowAsync(bool forceFullScan)
        {
            // A second call during a run returns at once, without a message and without queuing a
            // new run.
            if (_isPatching)
            {
                return;
            }

            _isPatching = true;
            _isReadyToLaunch = false;
            // The previous source is disposed here, before it is replaced, so that only the
            // current run's token stays live.
            _patchCts?.Dispose();
            _patchCts = new CancellationTokenSource();
            CancellationToken token = _patchCts.Token;

            // Lock UI elements
            ActionButton.IsEnabled = false;
            RepairButton.IsEnabled = false;
            BrowseFolderButton.IsEnabled = false;

            PatchProgressBar.Value = 0;
            UpdateStatus("Checking for updates...", "Contacting patch server", 0);

            // Stage 1: Download latest server manifest
            try
            {
                _currentRemoteManifest = await _patcher.FetchRemoteManifestAsync(token);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because wrapped network errors often
                // carry the useful text there.
                UpdateStatus("Offline Mode", ex.InnerException?.Message ?? ex.Message, 0);

                // Allow playing offline if game files are already installed
                if (File.Exists(Path.Combine(_installDirectory, "BririRix.exe")))
                {
                    // Offline play depends only on the executable file being present. It launches
                    // with whatever manifest _currentRemoteManifest still holds, which may be
                    // null.
                    _isReadyToLaunch = true;
                    ActionButton.Content = "PLAY (OFFLINE)";
                    ActionButton.IsEnabled = true;
                    ActionButton.Background = new SolidColorBrush(Color.FromRgb(234, 179, 8)); // yellow-ish for offline warning
                }
                else
                {
                    ActionButton.Content = "UNAVAILABLE";
                }

                RepairButton.IsEnabled = true;
                BrowseFolderButton.IsEnabled = true;
                _isPatching = false;
                return;
            }

            if (_currentRemoteManifest == null || _currentRemoteManifest.Files == null || _currentRemoteManifest.Files.Count == 0)
            {
                UpdateStatus("Manifest Error", "Server manifest returned 0 files.", 0);
                // _isReadyToLaunch is still false here, so clicking RETRY runs the workflow again
                // through OnActionButtonClick.
                ActionButton.Content = "RETRY";
                ActionButton.IsEnabled = true;
                RepairButton.IsEnabled = true;
                BrowseFolderButton.IsEnabled = true;
                _isPatching = false;
                return;
            }

            // Catches a manifest whose entries parsed but whose paths came out blank. It shows a
            // blocking dialog naming the manifest URL in addition to the status text.
            if (_currentRemoteManifest.Files.Count(f => !string.IsNullOrWhiteSpace(f.RelativePath)) == 0)
            {
                MessageBox.Show($"The server manifest was parsed, but 0 files have a valid relative path.\nCheck {RemoteManifestUrl}", "Manifest Path Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatus("Path Parse Error", "0 file paths recognized in manifest", 0);
                ActionButton.Content = "RETRY";
                ActionButton.IsEnabled = true;
                RepairButton.IsEnabled = true;
                BrowseFolderButton.IsEnabled = true;
                _isPatching = false;
                return;
            }

            // Update Alert Banner based on server manifest
            if (_currentRemoteManifest.Alert != null && _currentRemoteManifest.Alert.Active)
            {
                AlertBannerText.Text = _currentRemoteManifest.Alert.Message;
                AlertBanner.Visibility = Visibility.Visible;

                // Support themed colors based on type
                string alertType = _currentRemoteManifest.Alert.Type?.Trim().ToLowerInvariant() ?? "warning";

                // The type is trimmed and lowercased first, so " XMAS " selects the Christmas
                // palette. A null type becomes "warning", and an empty or unknown type reaches the
                // default case.
                switch (alertType)
                {
                    case "error":
                        AlertBanner.Background = new SolidColorBrush(Color.FromRgb(69, 10, 10));
                        AlertBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                        AlertBannerIcon.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                        AlertBannerIcon.Text = "⛔";
                        AlertBannerText.Foreground = new SolidColorBrush(Color.FromRgb(254, 202, 202));
                        break;
                    case "event":
                    case "success":
                    case "info":
                        AlertBanner.Background = new SolidColorBrush(Color.FromRgb(6, 78, 59));
                        AlertBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                        AlertBannerIcon.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
                        AlertBannerIcon.Text = "✨";
                        AlertBannerText.Foreground = new SolidColorBrush(Color.FromRgb(209, 250, 229));
                        break;
                    case "halloween":
                        AlertBanner.Background = new SolidColorBrush(Color.FromRgb(46, 16, 68));
                        AlertBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(249, 115, 22));
                        AlertBannerIcon.Foreground = new SolidColorBrush(Color.FromRgb(251, 146, 60));
                        AlertBannerIcon.Text = "🎃";
                        AlertBannerText.Foreground = new SolidColorBrush(Color.FromRgb(254, 215, 170));
                        break;
                    case "thanksgiving":
                        AlertBanner.Background = new SolidColorBrush(Color.FromRgb(67, 30, 15));
                        AlertBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(217, 119, 6));
                        AlertBannerIcon.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                        AlertBannerIcon.Text = "🦃";
                        AlertBannerText.Foreground = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                        break;
                    case "xmas":
                    case "christmas":
                        AlertBanner.Background = new SolidColorBrush(Color.FromRgb(20, 50, 36));
                        AlertBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                        AlertBannerIcon.Foreground = new SolidColorBrush(Color.FromRgb(165, 243, 252));
                        AlertBannerIcon.Text = "🎄";
                        AlertBannerText.Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249));
                        break;
                    case "warning":
                    default:
                        AlertBanner.Background = new SolidColorBrush(Color.FromRgb(63, 45, 18));
                        AlertBanner.BorderBrush = new SolidColorBrush(Color.FromRgb(202, 138, 4));
                        AlertBannerIcon.Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21));
                        AlertBannerIcon.Text = "⚠";
                        AlertBannerText.Foreground = new SolidColorBrush(Color.FromRgb(254, 240, 138));
                        break;
                }

                // Block launch if server maintenance is enabled
                if (_currentRemoteManifest.Alert.BlockLaunch)
                {
                    // This stops before any scan or download. _isReadyToLaunch stays false and
                    // ActionButton is disabled, so only Repair or Browse can start a new run.
                    UpdateStatus("Under Maintenance", "Game launch is disabled by server administrator.", 0);
                    ActionButton.Content = "MAINTENANCE";
                    ActionButton.IsEnabled = false;
                    RepairButton.IsEnabled = true;
                    BrowseFolderButton.IsEnabled = true;
                    _isPatching = false;
                    return;
                }
            }
            else
            {
                // Collapsing the banner here clears a banner left over from an earlier run whose
                // manifest had an active alert.
                AlertBanner.Visibility = Visibility.Collapsed;
            }

            // Populate sidebar
            PatchNotesText.Text = string.IsNullOrWhiteSpace(_currentRemoteManifest.PatchNotes) ? "No patch notes available for this release." : _currentRemoteManifest.PatchNotes;

            // Load carousel screenshots
            if (_currentRemoteManifest.Screenshots != null && _currentRemoteManifest.Screenshots.Count > 0)
            {
                // The index is reset so that a shorter new list cannot leave it out of range. If
                // the new manifest has no screenshots, the earlier list and timer stay as they
                // are.
                _screenshotUrls = _currentRemoteManifest.Screenshots;
                _currentScreenshotIndex = 0;
                LoadScreenshot(_currentScreenshotIndex);
                _carouselTimer.Start();
            }

            // Stage 2: Check & Download Latest Launcher Update
            if (!string.IsNullOrWhiteSpace(_currentRemoteManifest.LauncherVersion) &&
                _currentRemoteManifest.LauncherVersion != CurrentLauncherVersion &&
                !string.IsNullOrWhiteSpace(_currentRemoteManifest.LauncherDownloadUrl))
            {
                // The check needs all three: a non-blank server version that differs from
                // CurrentLauncherVersion, and a non-blank download URL.
                UpdateStatus("Updating Launcher...", "Downloading latest launcher version", 50);
                try
                {
                    // The new launcher is written beside the running executable. The install
                    // directory is used only when ProcessPath is null.
                    string launcherBase = Path.GetDirectoryName(Environment.ProcessPath) ?? _installDirectory;
                    string tempLauncher = Path.Combine(launcherBase, "Launcher.new");

                    using (var httpClient = new HttpClient())
                    {
                        byte[] bytes = await httpClient.GetByteArrayAsync(_currentRemoteManifest.LauncherDownloadUrl, token);
                        await File.WriteAllBytesAsync(tempLauncher, bytes, token);
                        // The method returns right after this call. It does not clear _isPatching
                        // or re-enable the buttons, so the window stays locked.
                        ProcessUtility.ApplyLauncherSelfUpdate(tempLauncher);
                        
                        // Application shuts down during self-update
                        return;
                    }
                }
                catch (Exception)
                {
                    // Launcher update failure should NOT block the game update
                }
            }

            // Stage 3: Scan local client files
            string scanMessage = forceFullScan ? "Verifying all files..." : "Verifying client...";
            // The progress bar goes back to 0 for the scan, after showing 50 during a launcher
            // download attempt.
            UpdateStatus(scanMessage, "Checking file integrity", 0);

            // Progress<T> captures the UI synchronization context when it is created, so reports
            // sent from the Task.Run scan below update DetailLabel on the UI thread.
            var scanProgress = new Progress<string>(file => DetailLabel.Text = file);
            List<ManifestFileEntry> outdatedFiles;

            try
            {
                // Task.Run unwraps the async lambda's Task<List<ManifestFileEntry>>. The token
                // passed to Task.Run only stops the work from starting if the token is already
                // cancelled.
                outdatedFiles = await Task.Run(() => _patcher.ScanAndDetermineDownloadsAsync(_currentRemoteManifest, scanProgress, token, forceFullScan), token);
            }
            catch (Exception ex)
            {
                UpdateStatus("Scan Error", ex.Message, 0);
                RepairButton.IsEnabled = true;
                BrowseFolderButton.IsEnabled = true;
                _isPatching = false;
                return;
            }

            // Stage 4: Download & Apply missing/outdated files
            if (outdatedFiles.Count > 0)
            {
                // When the scan finds no outdated files, this stage is skipped and the run goes
                // straight to finalizing.
                UpdateStatus($"Downloading updates (0/{outdatedFiles.Count})...", "Initializing download threads", 0);

                var downloadProgress = new Progress<PatchProgressReport>(report =>
                {
                    StatusLabel.Text = $"{report.CurrentOperation} ({report.FilesFinished}/{report.TotalFiles})";
                    // Byte counts go through FormatBytes; for example, 1536 of 5242880 shows as
                    // "1.5 KB / 5 MB".
                    DetailLabel.Text = $"{FormatBytes(report.BytesDownloaded)} / {FormatBytes(report.TotalBytesToDownload)}";
                    PatchProgressBar.Value = report.Percentage;
                });

                try
                {
                    // This call is not wrapped in Task.Run. It starts on the UI thread, and
                    // downloadProgress, created there, posts its reports back to the UI thread.
                    await _patcher.DownloadAndApplyFilesAsync(outdatedFiles, downloadProgress, token);
                }
                catch (Exception ex)
                {
                    UpdateStatus("Download Interrupted", ex.Message, 0);
                    ActionButton.Content = "RETRY UPDATE";
                    ActionButton.IsEnabled = true;
                    RepairButton.IsEnabled = true;
                    BrowseFolderButton.IsEnabled = true;
                    _isPatching = false;
                    return;
                }
            }

            // Stage 5: Cleanup orphaned deprecated assets & Save Local Manifest
            UpdateStatus("Finalizing...", "Cleaning deprecated assets", 100);
            try
            {
                // Orphan cleanup is given the same remote manifest, and runs off the UI thread.
                await Task.Run(() => _patcher.CleanOrphanedFiles(_currentRemoteManifest));

                // Overwrite local manifest cache
                string localManifestPath = Path.Combine(_installDirectory, "local_manifest.json");
                // The local cache is written only after the downloads and cleanup succeed, so an
                // interrupted run leaves the previous cache file as it was.
                string manifestJson = System.Text.Json.JsonSerializer.Serialize(_currentRemoteManifest, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(localManifestPath, manifestJson, token);
            }
            catch (Exception ex)
            {
                UpdateStatus("Finalize Error", ex.Message, 0);
                ActionButton.Content = "RETRY UPDATE";
                ActionButton.IsEnabled = true;
                RepairButton.IsEnabled = true;
                BrowseFolderButton.IsEnabled = true;
                _isPatching = false;
                return;
            }

            // --- COMPLETE ---
            UpdateStatus("Ready to Play", "All files up to date.", 100);
            // Both flags are set together, so the next click on ActionButton launches the game
            // instead of starting another run.
            _isReadyToLaunch = true;
            _isPatching = false;

            // Morph button into PLAY
            ActionButton.Content = "PLAY NOW";
            ActionButton.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)); // Standard primary blue
            ActionButton.IsEnabled = true;
            RepairButton.IsEnabled = true;
            BrowseFolderButton.IsEnabled = true;
        }

        /// <summary>
        /// Sets the status label, the detail label and the progress bar together, so each stage
        /// resets all three.
        /// </summary>
        private void UpdateStatus(string mainStatus, string detail, double progressValue)
        {
            StatusLabel.Text = mainStatus;
            DetailLabel.Text = detail;
            PatchProgressBar.Value = progressValue;
        }

        /// <summary>
        /// The same button acts in two ways: it launches when _isReadyToLaunch is set (normal or
        /// offline), and otherwise it runs a non-forced update.
        /// </summary>
        private async void OnActionButtonClick(object sender, RoutedEventArgs e)
        {
            if (_isReadyToLaunch)
            {
                // Mode: PLAY
                string executableFileName = _currentRemoteManifest?.Executable ?? "BririRix.exe";

                // The running-process check uses the same executable name that is about to be
                // launched.
                if (ProcessUtility.IsGameRunning(executableFileName))
                {
                    MessageBox.Show("BririRix is already running.", "Client Active", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                try
                {
                    ProcessUtility.LaunchGame(_installDirectory, executableFileName);
                    // The launcher shuts down only after LaunchGame returns without throwing. On
                    // failure the window stays open with an error dialog.
                    Application.Current.Shutdown(); // Close launcher after game boots
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to launch game executable: " + ex.Message, "Launch Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Mode: RETRY UPDATE / UPDATE
                await StartUpdateWorkflowAsync(forceFullScan: false);
            }
        }

        /// <summary>
        /// The cache file is deleted before the workflow call, and a failed delete is ignored. If a
        /// run is already active, the deletion still happens, but the workflow call returns at
        /// once.
        /// </summary>
        private async void OnRepairButtonClick(object sender, RoutedEventArgs e)
        {
            // Delete local manifest cache to force an integrity hash check of all files
            string localManifestPath = Path.Combine(_installDirectory, "local_manifest.json");
            if (File.Exists(localManifestPath))
            {
                try
                {
                    File.Delete(localManifestPath);
                }
                catch
                {
                    // continue anyway
                }
            }

            await StartUpdateWorkflowAsync(forceFullScan: true);
        }

        private void OnDiscordButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; without
                // it, Process.Start tries to run the URL as an executable.
                Process.Start(new ProcessStartInfo(DiscordInviteUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open browser: " + ex.Message, "Navigation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // --- CAROUSEL CONTROLS ---

        private void OnPrevScreenshotClick(object sender, RoutedEventArgs e)
        {
            // Returning early on an empty list keeps the modulo below from dividing by zero.
            if (_screenshotUrls.Count == 0)
            {
                return;
            }

            _carouselTimer.Stop(); // Reset timer on manual interaction
            // Adding Count keeps the value non-negative: with 3 URLs and index 0, (0 - 1 + 3) % 3
            // gives 2.
            _currentScreenshotIndex = (_currentScreenshotIndex - 1 + _screenshotUrls.Count) % _screenshotUrls.Count;
            LoadScreenshot(_currentScreenshotIndex);
            _carouselTimer.Start();
        }

        private void OnNextScreenshotClick(object sender, RoutedEventArgs e)
        {
            NextScreenshot();
        }

        private void NextScreenshot()
        {
            if (_screenshotUrls.Count == 0)
            {
                return;
            }

            _carouselTimer.Stop(); // Reset timer on manual or auto interaction
            // This wraps at the end: with 3 URLs, index 2 becomes (2 + 1) % 3 = 0.
            _currentScreenshotIndex = (_currentScreenshotIndex + 1) % _screenshotUrls.Count;
            LoadScreenshot(_currentScreenshotIndex);
            _carouselTimer.Start();
        }

        private void LoadScreenshot(int index)
        {
            // The bounds check covers a call made after the list has been replaced by a shorter
            // one.
            if (index < 0 || index >= _screenshotUrls.Count)
            {
                return;
            }

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(_screenshotUrls[index], UriKind.RelativeOrAbsolute);
                // OnLoad reads the whole image into memory when the image loads rather than
                // keeping the source open. On a load error, the image and counter keep their
                // previous values.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();

                ScreenshotDisplay.Source = image;
                ScreenshotCounter.Text = $"{index + 1} / {_screenshotUrls.Count}";
            }
            catch
            {
                // Ignore image loading errors
            }
        }

        // --- UTILITIES ---

        private static string FormatBytes(long bytes)
        {
            // The value is divided by 1024 until it drops below 1024 or reaches TB, and is printed
            // with up to two decimals. For example, 5368709120 gives "5 GB" and 1000 gives "1000
            // B"; negative values stay in B.
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double len = bytes;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}

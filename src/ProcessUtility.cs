using System.IO;

namespace GameLauncher;

public static class ProcessUtility
{
    public static bool IsGameRunning(string executableName)
    {
        // GetProcessesByName takes a name without ".exe", so "Game.exe" is looked up as "Game".
        var processName = Path.GetFileNameWithoutExtension(executableName);
        return System.Diagnostics.Process.GetProcessesByName(processName).Length > 0;
    }

    public static void LaunchGame(string installDirectory, string executableName)
    {
        var executablePath = Path.Combine(installDirectory, executableName);

        // Checked up front so a missing install gives a clear message naming both the file and the
        // folder.
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException($"The game executable '{executableName}' was not found in '{installDirectory}'.");
        }

        // Launch the game process directly.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = installDirectory,
            UseShellExecute = true
        });
    }

    // Spawns a tiny batch script that waits for the current process to exit, replaces the
    // executable with the newly downloaded version, relaunches it, and then deletes itself.
    public static void ApplyLauncherSelfUpdate(string tempLauncherPath)
    {
        // Environment.ProcessPath can be null, so MainModule is tried next; the bare file name is
        // a last resort and then resolves against the working directory.
        var currentExecutable = Environment.ProcessPath
            ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
            ?? "TurfKingsLauncher.exe";

        var batchPath = Path.Combine(Path.GetDirectoryName(currentExecutable) ?? string.Empty, "update_launcher.bat");

        // The exe stays locked until this process exits, so del is retried once a second until the
        // old file is gone; only then are the new file moved in and started. The file is written as
        // UTF-8, so chcp switches the console to UTF-8 before any path is read.
        var script = $@"
@echo off
chcp 65001 > nul
:retry
del ""{currentExecutable}"" > nul 2>&1
if exist ""{currentExecutable}"" (
    timeout /t 1 /nobreak > nul
    goto retry
)
move /y ""{tempLauncherPath}"" ""{currentExecutable}""
start """" ""{currentExecutable}""
del ""%~f0""
";

        // The script sits beside the launcher, so that folder must be writable; a failure here
        // throws before any process is started.
        File.WriteAllText(batchPath, script);

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = batchPath,
            CreateNoWindow = true,
            UseShellExecute = false
        });

        // Exit releases the lock on the executable so the script can replace it; nothing after
        // this line runs.
        Environment.Exit(0);
    }

    // Creates a .lnk shortcut on the Desktop pointing at the launcher itself.
    // No-op if the file already exists so repeated launches don't keep clobbering it.
    // Fully wrapped in try/catch so any COM/shell failure can never take down the
    // caller — this is nice-to-have polish, not a blocker.
    public static void CreateDesktopShortcut(string shortcutName)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var shortcutPath = Path.Combine(desktop, $"{shortcutName}.lnk");
            // An existing shortcut is kept as it is, even if it points at a moved launcher.
            if (File.Exists(shortcutPath)) return;

            // Use the launcher's own executable as the shortcut target.
            var launcherPath = Environment.ProcessPath
                ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                ?? string.Empty;
            if (string.IsNullOrEmpty(launcherPath)) return;

            var launcherDir = Path.GetDirectoryName(launcherPath) ?? string.Empty;

            // Talk to WScript.Shell over late-bound COM.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic shell = Activator.CreateInstance(shellType);
            if (shell == null) return;

            var shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = launcherPath;
            shortcut.WorkingDirectory = launcherDir;
            shortcut.Description = "Play " + shortcutName;
            shortcut.IconLocation = launcherPath;
            shortcut.Save();
        }
        catch
        {
            // Swallow all errors: shortcut creation is cosmetic polish, and any failure
            // here (perms, COM unavailable) is never blocking.
        }
    }
}

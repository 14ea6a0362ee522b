/*
 * Launcher entry point: finds the app executable, makes sure the .NET 8 Desktop Runtime is present
 * through DotNetDesktopRuntime, starts the app and exits without waiting for it. The executable is
 * checked first, so no runtime install is attempted for an incomplete folder. Exit code 0 means
 * the app was started, 1 a missing executable or unexpected exception, and 2 that the runtime
 * stayed unavailable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Quatavio.Bootstrap;

internal static class Program
{
    private const string AppExeName = "Quatavio.Poc.exe";
    private const string DotNetDownloadPage = "https://dotnet.microsoft.com/download/dotnet/8.0";
    private const string DotNetRuntimeAkaMs =
        "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";

    [STAThread]
    private static int Main(string[] args)
    {
        // Applies the WinForms startup settings before any message box is shown.
        ApplicationConfiguration.Initialize();

        try
        {
            // Directory holding AppExeName; Main still verifies the file because the fallback
            // directory is not checked.
            var appDir = ResolveAppDirectory();
            var exePath = Path.Combine(appDir, AppExeName);

            if (!File.Exists(exePath))
            {
                ShowError(
                    "QUATAVIO could not find Quatavio.Poc.exe next to this launcher.\n\n" +
                    "Keep the portable folder together (do not move QUATAVIO.exe alone).");
                return 1;
            }

            // Major version 8 matches the installer that TrySilentInstall runs or downloads.
            if (!DotNetDesktopRuntime.IsInstalled(8))
            {
                // One silent attempt — uses publish/redist in the app folder when present, or aka.ms.
                if (!DotNetDesktopRuntime.TrySilentInstall(appDir, out var attemptDetail))
                {
                    ShowDotNetFallback(attemptDetail);
                    return 2;
                }

                // Installers often return before files/registry are visible; wait briefly, then re-check.
                if (!DotNetDesktopRuntime.WaitUntilInstalled(8))
                {
                    // On the success path TrySilentInstall's detail reads "Installer exit code
                    // N.", so the substring finds the 3010 case.
                    var rebootHint = attemptDetail.Contains("3010", StringComparison.Ordinal)
                        ? " A reboot may be required (installer exit code 3010)."
                        : string.Empty;

                    ShowDotNetFallback(
                        "The .NET 8 Desktop Runtime installer finished, but the runtime still was not detected." +
                        rebootHint + "\n" +
                        DotNetDesktopRuntime.DescribeSearch(8) +
                        (string.IsNullOrWhiteSpace(attemptDetail)
                            ? string.Empty
                            : "\n" + attemptDetail));
                    return 2;
                }
            }

            // Launched through the shell with the app folder as working directory; the launcher
            // does not wait and returns 0 as soon as the start call returns.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = appDir,
                UseShellExecute = true,
            });

            return 0;
        }
        catch (Exception ex)
        {
            ShowError("QUATAVIO failed to start.\n\n" + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Uses the launcher's own folder when AppExeName sits beside it, otherwise
    /// AppContext.BaseDirectory.
    /// </summary>
    private static string ResolveAppDirectory()
    {
        try
        {
            var launcherPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(launcherPath))
            {
                var launcherDir = Path.GetDirectoryName(launcherPath);
                if (!string.IsNullOrWhiteSpace(launcherDir) &&
                    File.Exists(Path.Combine(launcherDir, AppExeName)))
                {
                    return launcherDir;
                }
            }
        }
        catch
        {
            // Fall through to AppContext.BaseDirectory.
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Appends detail only when it is non-blank; answering Yes opens the download page through the
    /// shell, and a failure there is ignored.
    /// </summary>
    private static void ShowDotNetFallback(string detail)
    {
        var message =
            "QUATAVIO needs the .NET 8 Desktop Runtime (x64) to run.\n\n" +
            "An automatic/silent install was attempted but did not succeed.\n" +
            "Please install .NET 8 Desktop Runtime, then run QUATAVIO again.\n\n" +
            $"Download: {DotNetDownloadPage}\n" +
            $"(Direct x64 installer: {DotNetRuntimeAkaMs})";

        if (!string.IsNullOrWhiteSpace(detail))
        {
            message += $"\n\nDetails: {detail}";
        }

        var answer = MessageBox.Show(
            message + "\n\nOpen the download page now?",
            "QUATAVIO — .NET 8 required",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (answer == DialogResult.Yes)
        {
            try
            {
                Process.Start(new ProcessStartInfo(DotNetDownloadPage)
                {
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Ignore browser launch failures.
            }
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "QUATAVIO", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

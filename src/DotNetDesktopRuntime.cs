/*
 * Detects whether a given major version of the Windows Desktop shared framework is present and, if
 * it is missing, runs its installer silently. IsInstalled tries three probes in turn: version
 * folders under candidate dotnet roots, then registry sharedfx keys, then `dotnet --list-runtimes`
 * output. Every probe swallows its own exceptions, so a failure only moves on to the next probe.
 * TrySilentInstall prefers an installer already on disk and downloads one into a redist folder
 * otherwise, then runs it elevated and blocks until it exits; WaitUntilInstalled then polls
 * IsInstalled. GetDotNetRoots supplies the folders for the folder probe, the CLI candidates and
 * DescribeSearch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Quatavio.Bootstrap;

internal static class DotNetDesktopRuntime
{
    /// <summary>
    /// Applied to trimmed lines such as "Microsoft.WindowsDesktop.App 8.0.5 [dir]"; group 1
    /// captures only the digits before the first dot, e.g. "8".
    /// </summary>
    private static readonly Regex ListRuntimesLine = new(
        @"^Microsoft\.WindowsDesktop\.App\s+(\d+)\.",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fixed to the 8.0 x64 installer; TrySilentInstall takes no version argument.
    /// </summary>
    private const string RuntimeAkaMsUrl =
        "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe";
    /// <summary>
    /// The same name is used for lookup and as the download target, so a previously downloaded
    /// installer is picked up by FindBundledRedist on a later run.
    /// </summary>
    private const string RedistFileName = "windowsdesktop-runtime-win-x64.exe";

    /// <summary>Returns true if the Windows Desktop shared framework of the given major version is present.</summary>
    public static bool IsInstalled(int major)
    {
        // Probes go from file system to registry to spawning dotnet processes; the first true
        // skips the rest.
        if (IsInstalledInKnownFolders(major))
        {
            return true;
        }

        if (IsInstalledInRegistry(major))
        {
            return true;
        }

        if (IsInstalledViaDotnetCli(major))
        {
            return true;
        }

        return false;
    }

    /// <summary>After installer exits, allow the disk/registry a brief moment to update.</summary>
    public static bool WaitUntilInstalled(int major, int attempts = 10, int delayMs = 400)
    {
        // With the defaults this makes up to 11 checks with 10 sleeps of 400 ms (about 4 s),
        // blocking the calling thread; attempts of zero or less means a single check.
        for (var i = 0; i < attempts; i++)
        {
            if (IsInstalled(major))
            {
                return true;
            }

            Thread.Sleep(delayMs);
        }

        return IsInstalled(major);
    }

    /// <summary>Human-readable roots we probed, for the fallback message.</summary>
    public static string DescribeSearch(int major)
    {
        // The list includes every candidate root, whether or not it exists on disk.
        var roots = string.Join(", ", GetDotNetRoots());
        return $"Looked for Microsoft.WindowsDesktop.App {major}.x under: {roots}";
    }

    public static bool TrySilentInstall(string appDir, out string detail)
    {
        detail = string.Empty;
        try
        {
            // A bundled or earlier downloaded installer wins; the download runs only when none is
            // found, and its failure text becomes the caller's detail.
            var redist = FindBundledRedist(appDir);
            if (redist is null)
            {
                redist = DownloadRedist(appDir, out var dlDetail);
                if (redist is null)
                {
                    detail = dlDetail;
                    return false;
                }
            }

            // The "runas" verb with shell execute asks for elevation; if the user declines,
            // Process.Start throws and the catch below returns the exception message as detail.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = redist,
                Arguments = "/install /quiet /norestart",
                UseShellExecute = true,
                Verb = "runas",
            });

            if (process is null)
            {
                detail = "Could not start the .NET runtime installer.";
                return false;
            }

            // Waits with no timeout, so a hung installer hangs the launcher.
            process.WaitForExit();
            var code = process.ExitCode;
            // These three exit codes all count as success; the code is kept in detail so the
            // caller can look for 3010 and hint at a reboot.
            if (code is 0 or 1638 or 3010)
            {
                detail = $"Installer exit code {code}.";
                return true;
            }

            detail = $"Installer exited with code {code}.";
            return false;
        }
        catch (Exception ex)
        {
            detail = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Any subfolder of shared/Microsoft.WindowsDesktop.App whose name is the major version or
    /// starts with it plus a dot counts, without checking its contents.
    /// </summary>
    private static bool IsInstalledInKnownFolders(int major)
    {
        foreach (var root in GetDotNetRoots())
        {
            var shared = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
            if (!Directory.Exists(shared))
            {
                continue;
            }

            // The try is per root, so an unreadable folder does not stop the remaining roots from
            // being checked.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(shared))
                {
                    var name = Path.GetFileName(dir);
                    if (VersionFolderMatchesMajor(name, major))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Ignore ACL/path issues; other probes may still succeed.
            }
        }

        return false;
    }

    private static bool IsInstalledInRegistry(int major)
    {
        // Both value names and subkey names under each key are tested against the major version;
        // keys that do not exist are skipped.
        foreach (var node in new[]
                 {
                     @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App",
                     @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App",
                     @"SOFTWARE\dotnet\Setup\InstalledVersions\x86\sharedfx\Microsoft.WindowsDesktop.App",
                 })
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(node);
                if (key is null)
                {
                    continue;
                }

                foreach (var valueName in key.GetValueNames())
                {
                    if (VersionFolderMatchesMajor(valueName, major))
                    {
                        return true;
                    }
                }

                foreach (var sub in key.GetSubKeyNames())
                {
                    if (VersionFolderMatchesMajor(sub, major))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Registry probing is best-effort.
            }
        }

        return false;
    }

    /// <summary>
    /// Tries each candidate executable and returns on the first whose output lists the requested
    /// major version.
    /// </summary>
    private static bool IsInstalledViaDotnetCli(int major)
    {
        foreach (var dotnet in GetDotnetExecutableCandidates())
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = dotnet,
                    Arguments = "--list-runtimes",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                });
                if (p is null)
                {
                    continue;
                }

                // Standard output is read to the end before waiting, so a full pipe buffer cannot
                // stall the child; if it still has not exited after 8 s, reading ExitCode throws
                // and the catch moves on to the next candidate.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(8000);
                if (p.ExitCode != 0)
                {
                    continue;
                }

                using var reader = new StringReader(output);
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    // Trimmed first because the pattern is anchored at the start of the line.
                    var match = ListRuntimesLine.Match(line.Trim());
                    if (!match.Success)
                    {
                        continue;
                    }

                    if (!int.TryParse(match.Groups[1].Value, out var lineMajor))
                    {
                        continue;
                    }

                    if (lineMajor == major)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // dotnet may be absent; ignore.
            }
        }

        return false;
    }

    /// <summary>
    /// Requires an exact match or the major followed by a dot, so for major 8 "8" and "8.0.11"
    /// match but "80.0.1" does not.
    /// </summary>
    private static bool VersionFolderMatchesMajor(string? name, int major)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (string.Equals(name, major.ToString(), StringComparison.Ordinal))
        {
            return true;
        }

        return name.StartsWith($"{major}.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Candidates in order: launcher folder\redist, launcher folder, appDir\redist, appDir. If the
    /// process path cannot be read, only the appDir entries remain.
    /// </summary>
    private static string? FindBundledRedist(string appDir)
    {
        var candidates = new List<string>
        {
            Path.Combine(appDir, "redist", RedistFileName),
            Path.Combine(appDir, RedistFileName),
        };

        try
        {
            var launcherDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrWhiteSpace(launcherDir))
            {
                candidates.Insert(0, Path.Combine(launcherDir, "redist", RedistFileName));
                candidates.Insert(1, Path.Combine(launcherDir, RedistFileName));
            }
        }
        catch
        {
        }

        // Returns the first candidate that exists, or null when none does.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string? DownloadRedist(string appDir, out string detail)
    {
        detail = string.Empty;
        try
        {
            // Saves into the launcher's redist folder when it is known, which is the first place
            // FindBundledRedist looks.
            var redistDir = Path.Combine(appDir, "redist");
            try
            {
                var launcherDir = Path.GetDirectoryName(Environment.ProcessPath);
                if (!string.IsNullOrWhiteSpace(launcherDir))
                {
                    redistDir = Path.Combine(launcherDir, "redist");
                }
            }
            catch
            {
            }

            Directory.CreateDirectory(redistDir);
            var destination = Path.Combine(redistDir, RedistFileName);

            // GetAsync buffers the whole body by default, so the 10-minute timeout covers the full
            // download, and the call blocks synchronously.
            using var client = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromMinutes(10),
            };
            using var response = client.GetAsync(RuntimeAkaMsUrl).GetAwaiter().GetResult();
            // A non-success status throws and ends up in detail as "Download failed: ...".
            response.EnsureSuccessStatusCode();
            using var remote = response.Content.ReadAsStream();
            // Writes to a ".part" file and renames it only after the copy completes, so an
            // interrupted download never has the name FindBundledRedist looks for; File.Create
            // overwrites a leftover ".part".
            var partial = destination + ".part";
            using (var local = File.Create(partial))
            {
                remote.CopyTo(local);
            }

            File.Move(partial, destination);
            detail = "Downloaded runtime installer.";
            return destination;
        }
        catch (Exception ex)
        {
            detail = "Download failed: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Lazy sequence: existing dotnet.exe files under each root in root order, then bare "dotnet",
    /// which Process.Start resolves through PATH.
    /// </summary>
    private static IEnumerable<string> GetDotnetExecutableCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in GetDotNetRoots())
        {
            var dotnet = Path.Combine(root, "dotnet.exe");
            if (seen.Add(dotnet) && File.Exists(dotnet))
            {
                yield return dotnet;
            }
        }

        yield return "dotnet";
    }

    /// <summary>
    /// Paths are normalized with GetFullPath and compared case-insensitively, so one folder reached
    /// from two sources is listed once; a blank or invalid path is dropped.
    /// </summary>
    private static IEnumerable<string> GetDotNetRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        void add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var full = Path.GetFullPath(path);
                if (seen.Add(full))
                {
                    list.Add(full);
                }
            }
            catch
            {
            }
        }

        add(Environment.GetEnvironmentVariable("DOTNET_ROOT"));
        add(Environment.GetEnvironmentVariable("DOTNET_ROOT_X64"));
        add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet"));
        add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet"));
        add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft",
            "dotnet"));
        add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".dotnet"));
        // When ProgramW6432 is unset, Path.Combine yields "dotnet", which GetFullPath resolves
        // against the current directory.
        add(Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? string.Empty, "dotnet"));

        return list;
    }
}

/*
 * Runs the built QUATAVIO.exe under mono as a child process, which inherits the per-test
 * DOTNET_ROOT. Exit codes tell the cases apart: 0 when the app ran, 1 when the app is missing or
 * cannot start (a dialog titled QUATAVIO), and 2 when the runtime installer fails (a ".NET 8
 * required" dialog). Any dialog is dismissed by xdotool pressing Return. The launcher, the
 * Quatavio.Poc stub and the installer stub are copied in from the test output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Quatavio.Bootstrap.Tests;

/// <summary>Starts the built QUATAVIO.exe under mono as a user does, and answers its dialog with xdotool.</summary>
public sealed class LauncherJobTests : TempFolderTest
{
    public LauncherJobTests() => Put("QUATAVIO.exe");

    /// <summary>
    /// Copies a built file from the test output folder into Dir, or into a subfolder named by
    /// target.
    /// </summary>
    private void Put(string file, string target = "")
    {
        var destination = Path.Combine(Dir, target, file);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), destination);
    }

    private (int Code, string Output) Start(string workingDir, string? dialogTitle = null)
    {
        using var launcher = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, "QUATAVIO.exe")}\"")
        {
            WorkingDirectory = workingDir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Waits up to 60 s for a window whose name matches the pattern, then presses Return after
        // 1 s. Without this, a launcher blocked on its dialog would never exit.
        var answered = dialogTitle is null || Run("bash",
            $"-c \"timeout 60 xdotool search --sync --name '{dialogTitle}' && sleep 1 && xdotool key Return\"") == 0;

        // After 60 s the launcher is killed so the test cannot hang. The asserts come after the
        // kill, so it still happens when answering failed.
        var exited = launcher.WaitForExit(60000);
        if (!exited)
        {
            launcher.Kill();
        }

        Assert.True(answered);
        Assert.True(exited);
        return (launcher.ExitCode, launcher.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public void StartsTheAppInTheLaunchersFolderWhenTheRuntimeIsFound()
    {
        Put("Quatavio.Poc.exe");
        AddRuntime("8.0.11");

        // The working folder is "elsewhere", yet the output must show Dir, so the app has to run
        // in the launcher's own folder.
        var (code, output) = Start(Directory.CreateDirectory(Path.Combine(Dir, "elsewhere")).FullName);

        Assert.Equal(0, code);
        Assert.Equal("Quatavio.Poc running in " + Dir, output);
    }

    [Fact]
    public void ReportsAMissingAppNextToTheLauncher()
    {
        // The anchors make only a window titled exactly QUATAVIO match.
        Assert.Equal(1, Start(Dir, "^QUATAVIO$").Code);
    }

    [Fact]
    public void InstallsTheBundledRuntimeThenStartsTheApp()
    {
        Put("Quatavio.Poc.exe");
        Put("windowsdesktop-runtime-win-x64.exe", "redist");

        var (code, output) = Start(Dir);

        Assert.Equal(0, code);
        Assert.Equal("Quatavio.Poc running in " + Dir, output);
        Assert.True(Directory.Exists(Path.Combine(Dir, "dotnet", "shared", "Microsoft.WindowsDesktop.App", "8.0.11")));
    }

    [Fact]
    public void TellsTheUserWhenTheInstallerFails()
    {
        Put("Quatavio.Poc.exe");
        WriteScript("redist/windowsdesktop-runtime-win-x64.exe", "exit 5");

        Assert.Equal(2, Start(Dir, ".NET 8 required").Code);
    }

    [Fact]
    public void ReportsAnAppThatCannotBeStarted()
    {
        // A text file under the app's name exists but cannot run, which must give exit code 1.
        File.WriteAllText(Path.Combine(Dir, "Quatavio.Poc.exe"), "not a program");
        AddRuntime("8.0.11");

        Assert.Equal(1, Start(Dir, "^QUATAVIO$").Code);
    }
}

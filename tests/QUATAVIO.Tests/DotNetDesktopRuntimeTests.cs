/*
 * Tests how DotNetDesktopRuntime finds an installed Desktop Runtime, runs the bundled installer
 * and waits for it. Detection is tried through three sources: version folders under the temporary
 * DOTNET_ROOT, the machine-wide registry, and the list printed by a fake dotnet.exe in that root.
 * The installer and dotnet.exe are shell scripts written into the test folder, so each result
 * comes from their exit code or output.
 */
using Microsoft.Win32;
using Xunit;

namespace Quatavio.Bootstrap.Tests;

public sealed class DotNetDesktopRuntimeTests : TempFolderTest
{
    /// <summary>
    /// A version counts only when its first part equals the major version exactly, so "80.1" does
    /// not match 8 and neither does "9.0.0".
    /// </summary>
    [Theory]
    [InlineData("8", true)]
    [InlineData("8.0.11", true)]
    [InlineData("80.1", false)]
    [InlineData("9.0.0", false)]
    public void CountsOnlyVersionFoldersOfTheMajorVersion(string version, bool found)
    {
        AddRuntime(version);

        Assert.Equal(found, DotNetDesktopRuntime.IsInstalled(8));
    }

    [Fact]
    public void FindsTheRuntimeInTheRegistry()
    {
        // This test writes to HKEY_LOCAL_MACHINE, so it needs rights to change that hive.
        const string node = @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App";
        bool existed;
        // Records whether SOFTWARE\dotnet existed beforehand, so that cleanup removes only what
        // this test added.
        using (var top = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\dotnet"))
        {
            existed = top is not null;
        }

        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(node))
            {
                key.SetValue("8.0.11", 1);
            }

            Assert.True(DotNetDesktopRuntime.IsInstalled(8));
        }
        finally
        {
            // If the key existed, only the added value is deleted; otherwise the whole tree this
            // test created is removed.
            if (existed)
            {
                using var key = Registry.LocalMachine.OpenSubKey(node, true);
                key!.DeleteValue("8.0.11");
            }
            else
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\dotnet");
            }
        }
    }

    [Fact]
    public void FindsTheRuntimeInTheListOfTheRootsDotnet()
    {
        // Only the WindowsDesktop.App line may count: 9 is found, but the NETCore.App 8.0.11 line
        // must not make 8 count.
        WriteScript("dotnet.exe",
            "echo 'Microsoft.NETCore.App 8.0.11 [/r]'\necho 'Microsoft.WindowsDesktop.App 9.0.0 [/r]'");

        Assert.True(DotNetDesktopRuntime.IsInstalled(9));
        Assert.False(DotNetDesktopRuntime.IsInstalled(8));
    }

    [Theory]
    [InlineData(0, true, "Installer exit code 0.")]
    [InlineData(5, false, "Installer exited with code 5.")]
    public void JudgesTheInstallerByItsExitCode(int code, bool done, string expectedDetail)
    {
        WriteScript("redist/windowsdesktop-runtime-win-x64.exe", $"exit {code}");

        Assert.Equal(done, DotNetDesktopRuntime.TrySilentInstall(Dir, out var detail));
        Assert.Equal(expectedDetail, detail);
    }

    [Fact]
    public void WaitUntilInstalledGivesUpWhenTheRuntimeNeverAppears()
    {
        // No runtime folder is ever created, so both attempts fail and the wait gives up.
        Assert.False(DotNetDesktopRuntime.WaitUntilInstalled(8, attempts: 2, delayMs: 10));
    }
}

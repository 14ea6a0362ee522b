/*
 * Gives each test a new random temporary folder, sets it as DOTNET_ROOT and clears
 * DOTNET_ROOT_X64, then restores both and deletes the folder on Dispose. Parallel tests are turned
 * off because these environment variables are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quatavio.Bootstrap.Tests;

/// <summary>A fresh folder per test, which is also the test's DOTNET_ROOT.</summary>
public abstract class TempFolderTest : IDisposable
{
    /// <summary>
    /// Captured at construction so that Dispose can put back the values found before the test.
    /// </summary>
    private readonly string? _dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
    private readonly string? _dotnetRootX64 = Environment.GetEnvironmentVariable("DOTNET_ROOT_X64");

    protected readonly string Dir =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    protected TempFolderTest()
    {
        Environment.SetEnvironmentVariable("DOTNET_ROOT", Dir);
        Environment.SetEnvironmentVariable("DOTNET_ROOT_X64", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DOTNET_ROOT", _dotnetRoot);
        Environment.SetEnvironmentVariable("DOTNET_ROOT_X64", _dotnetRootX64);
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Builds the shared/Microsoft.WindowsDesktop.App/&lt;version&gt; folder layout that runtime
    /// detection scans.
    /// </summary>
    protected void AddRuntime(string version) =>
        Directory.CreateDirectory(Path.Combine(Dir, "shared", "Microsoft.WindowsDesktop.App", version));

    protected static int Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Writes a script with a shebang and makes it executable, so a file named like an .exe runs as
    /// a shell script.
    /// </summary>
    protected void WriteScript(string name, string body)
    {
        var path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Assert.Equal(0, Run("chmod", $"+x \"{path}\""));
    }
}

// Stand-in for windowsdesktop-runtime-win-x64.exe, the .NET 8 Desktop Runtime installer:
// on /install it makes the runtime folder that the launcher looks for under Program Files, and exits 0.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") >= 0)
        {
            Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "dotnet", "shared", "Microsoft.WindowsDesktop.App", "8.0.11"));
        }

        return 0;
    }
}

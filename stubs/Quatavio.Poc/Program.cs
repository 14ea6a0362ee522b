// Stand-in for Quatavio.Poc.exe, the application that QUATAVIO.exe starts:
// it prints the folder it runs in and exits 0.
using System;

internal static class Program
{
    private static int Main()
    {
        Console.WriteLine("Quatavio.Poc running in " + Environment.CurrentDirectory);
        return 0;
    }
}

/*
 * Turns on visual styles and GDI text rendering for WinForms; both must be set before any window
 * is created.
 */
using System.Windows.Forms;

namespace Quatavio.Bootstrap;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

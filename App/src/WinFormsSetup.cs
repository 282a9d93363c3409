/*
 * Applies process-wide Windows Forms defaults before any window exists: visual styles, GDI text
 * rendering and system-aware DPI.
 */
namespace App;

internal static class WinFormsSetup
{
    public static void ApplyVisualDefaults()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
    }
}

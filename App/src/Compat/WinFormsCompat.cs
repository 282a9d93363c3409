// Newer .NET and WinForms members that the program calls and that .NET Framework 4.8 lacks, as
// extension members over the framework's own.
using System.Net;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware }
}

namespace App
{
    internal static class WinFormsCompat
    {
        extension(Application)
        {
            /// <summary>Framework 4.8 takes its DPI mode from the app's manifest, not from code.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(TextBox textBox)
        {
            /// <summary>Framework 4.8's TextBox draws no placeholder; the hint is kept for accessibility.</summary>
            public string PlaceholderText
            {
                get => textBox.AccessibleDescription;
                set => textBox.AccessibleDescription = value;
            }
        }

        extension(DecompressionMethods)
        {
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(Math)
        {
            public static double Log2(double value) => Math.Log(value, 2);
        }
    }
}

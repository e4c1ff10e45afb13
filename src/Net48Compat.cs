namespace System.Windows.Forms
{
    // .NET Framework 4.8 has no high-DPI mode call: its DPI awareness comes from the manifest.
    public enum HighDpiMode { SystemAware = 1 }

    internal static class ApplicationHighDpi
    {
        extension(Application)
        {
            /// <summary>Returns false: the mode is not set on this framework.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace AldaDor.Desktop
{
    internal static class StringCompat
    {
        // .NET Framework 4.8's string.Contains takes no StringComparison.
        extension(string s)
        {
            public bool Contains(string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
        }
    }
}

/*
 * The entry point sets up WinForms and picks the start address: the trimmed first argument as
 * given, otherwise the saved or default base with /Sales appended.
 */
namespace AldaDor.Desktop;

internal static class Program
{
    /// <summary>Canlı POS adresi.</summary>
    public const string DefaultProdBaseUrl = "https://kasa-sunucu.example";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var savedBase = ServerConfig.LoadSavedBaseUrl();
        var arg = args.Length > 0 ? args[0] : null;
        var startUrl = !string.IsNullOrWhiteSpace(arg)
            ? arg.Trim()
            : (savedBase ?? DefaultProdBaseUrl).TrimEnd('/') + "/Sales";

        Application.Run(new MainForm(startUrl));
    }
}

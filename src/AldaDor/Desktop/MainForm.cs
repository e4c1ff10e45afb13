/*
 * Shows a web point-of-sale page in a maximized window and can open a second window as a customer
 * display. The Load handler waits for WebView2 to initialize, attaches a device-registration
 * script to every completed navigation, and only then loads the start address. F9 asks for a
 * server base address, saves it through ServerConfig and reloads /Sales. F10 opens the customer
 * display on the same host, and F11 switches between bordered and borderless full screen. All of
 * these read the shared _startUrl.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace AldaDor.Desktop;

public class MainForm : Form
{
    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds a full page address with its path, not just the base; only PromptServerUrl changes it
    /// after construction.
    /// </summary>
    private string _startUrl;
    /// <summary>
    /// A disposed form counts as absent, so closing the display lets F10 create a fresh one.
    /// </summary>
    private Form? _customerDisplayForm;

    public MainForm(string startUrl)
    {
        _startUrl = startUrl;
        UpdateTitle();
        WindowState = FormWindowState.Maximized;

        Controls.Add(_webView);
        Load += async (_, _) =>
        {
            // CoreWebView2 is null until this await finishes, so the settings below must come
            // after it.
            await _webView.EnsureCoreWebView2Async();
            _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // Cihaz kaydı: sunucu bu masaüstü cihazını tanır.
            _webView.NavigationCompleted += async (_, _) =>
            {
                // A null Source becomes an empty string, which contains no /Auth/, so registration
                // still runs.
                var currentUrl = _webView.Source?.AbsoluteUri ?? string.Empty;
                if (currentUrl.Contains("/Auth/", StringComparison.OrdinalIgnoreCase))
                    return;

                try
                {
                    // The script reuses the key stored in localStorage, or makes 'OK-WIN-' plus
                    // five uppercased base-36 characters. It posts the key to /api/account/devices
                    // on the page's own origin and stores the deviceKey from a successful reply.
                    // Script errors are caught inside the script, and the POST repeats on every
                    // non-auth navigation.
                    await _webView.ExecuteScriptAsync(
                        "try{var k=localStorage.getItem('ok_desk_key')||('OK-WIN-'+Math.random().toString(36).slice(2,7).toUpperCase());" +
                        "fetch('/api/account/devices',{method:'POST',headers:{'Content-Type':'application/json'}," +
                        "body:JSON.stringify({deviceKey:k,nickname:'Windows Masaüstü Kasa',platform:'Windows Masaüstü',osInfo:(navigator.platform||'Windows WebView2')+' · v1.1'})})" +
                        ".then(r=>r.ok?r.json():null).then(d=>{if(d&&d.deviceKey)localStorage.setItem('ok_desk_key',d.deviceKey);}).catch(()=>{});}catch(_){}"
                    );
                }
                catch
                {
                    /* ağ/JS hatalarını kullanıcıya patlatma */
                }
            };
            // Source is set only after the handler is attached, so the first page load is also
            // registered.
            _webView.Source = new Uri(_startUrl);
        };
    }

    private void UpdateTitle()
    {
        var host = Uri.TryCreate(_startUrl, UriKind.Absolute, out var u) ? u.Host : _startUrl;
        Text = $"AldaDor — Masaüstü Kasa ({host}) · F9: Sunucu · F10: Müşteri Ekranı · F11: Tam Ekran";
    }

    private void ToggleCustomerDisplay()
    {
        if (_customerDisplayForm != null && !_customerDisplayForm.IsDisposed)
        {
            _customerDisplayForm.BringToFront();
            return;
        }

        var parsed = new Uri(_startUrl);
        var displayUrl = parsed.Scheme + "://" + parsed.Authority + "/CustomerDisplay";
        _customerDisplayForm = new CustomerDisplayForm(displayUrl);
        _customerDisplayForm.Show();
    }

    private void PromptServerUrl()
    {
        // Prefills only scheme and authority, falling back to the default when _startUrl is not
        // absolute.
        var currentBase = Uri.TryCreate(_startUrl, UriKind.Absolute, out var u) ? u.Scheme + "://" + u.Authority : Program.DefaultProdBaseUrl;
        using var dlg = new Form
        {
            Text = "AldaDor Sunucu Adresi",
            Width = 440,
            Height = 180,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var lbl = new Label { Left = 16, Top = 16, Width = 390, Text = "Bağlanılacak sunucu URL (Canlı: https://kasa-sunucu.example):" };
        var txt = new TextBox { Left = 16, Top = 42, Width = 390, Text = currentBase };
        var ok = new Button { Text = "Kaydet ve Bağlan", Left = 276, Width = 130, Top = 82, DialogResult = DialogResult.OK };
        var def = new Button { Text = "Canlıya Dön", Left = 148, Width = 120, Top = 82 };
        def.Click += (_, _) => txt.Text = Program.DefaultProdBaseUrl;
        var cancel = new Button { Text = "İptal", Left = 16, Width = 90, Top = 82, DialogResult = DialogResult.Cancel };
        dlg.Controls.AddRange([lbl, txt, ok, def, cancel]);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // Cancel, Escape or blank input leaves the address, file and page unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(txt.Text)) return;

        var normalized = ServerConfig.NormalizeBaseUrl(txt.Text);
        // An address that is not a URL is neither saved nor loaded, as with blank input.
        if (!Uri.TryCreate(normalized + "/Sales", UriKind.Absolute, out _)) return;
        ServerConfig.SaveBaseUrl(normalized);
        // The page is always /Sales, whatever path was loaded before.
        _startUrl = normalized + "/Sales";
        UpdateTitle();
        _webView.Source = new Uri(_startUrl);
    }

    /// <summary>
    /// Runs before the focused control, including the WebView, sees the key. keyData includes
    /// modifiers, so Shift+F9 falls through to the base.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F9:
                PromptServerUrl();
                return true;
            case Keys.F10:
                ToggleCustomerDisplay();
                return true;
            case Keys.F11:
                // Maximized is set again after the border change so the window fills the screen in
                // both states; Normal first, as setting Maximized on a maximized window does nothing.
                FormBorderStyle = FormBorderStyle == FormBorderStyle.None ? FormBorderStyle.Sizable : FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
                return true;
            default:
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}

/// <summary>
/// A separate, non-modal 1024×640 window that loads one fixed address once its WebView2 is ready.
/// </summary>
internal sealed class CustomerDisplayForm : Form
{
    private readonly WebView2 _displayView = new() { Dock = DockStyle.Fill };

    public CustomerDisplayForm(string url)
    {
        Text = "AldaDor — Müşteri Ekranı";
        Width = 1024;
        Height = 640;
        Controls.Add(_displayView);
        Load += async (_, _) =>
        {
            await _displayView.EnsureCoreWebView2Async();
            _displayView.Source = new Uri(url);
        };
    }
}

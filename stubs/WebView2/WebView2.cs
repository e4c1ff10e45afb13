// Stand-in for Microsoft's Edge WebView2 control, which cannot run outside Windows. One headless
// Debian Chromium, driven through PuppeteerSharp, loads the pages (a page for each control), and
// the control shows a screenshot of what loaded. Only the members that the program calls are here.
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Nothing reads these, so they have no effect here, unlike WebView2, where both default to
        /// true and setting them false hides the context menu or the status bar.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static Task<IBrowser>? _browser;
        private IPage? _page;

        public WebView2() => BackgroundImageLayout = ImageLayout.None;

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public async Task EnsureCoreWebView2Async()
        {
            _browser ??= LaunchAsync();
            _page = await (await _browser).NewPageAsync();
            CoreWebView2 = new CoreWebView2();
        }

        private static async Task<IBrowser> LaunchAsync()
        {
            // The profile, and so localStorage, is kept from one start to the next.
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                UserDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldaDor", "Chromium"),
                Args = ["--no-sandbox", "--disable-gpu", "--disable-quic"]
            });
            AppDomain.CurrentDomain.ProcessExit += (_, _) => browser.Process.Kill();
            return browser;
        }

        public Uri? Source
        {
            get => _page == null ? null : new Uri(_page.Url);
            // Setting Source before EnsureCoreWebView2Async has run opens no page here, unlike the
            // WinForms WebView2, which starts its own initialization.
            set => _ = NavigateAsync(value!);
        }

        private async Task NavigateAsync(Uri url)
        {
            var e = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true };
            try
            {
                await _page!.SetViewportAsync(new ViewPortOptions { Width = Math.Max(Width, 1), Height = Math.Max(Height, 1) });
                await _page.GoToAsync(url.AbsoluteUri);
            }
            catch (Exception)
            {
                e.IsSuccess = false;
            }
            BackgroundImage = Image.FromStream(new MemoryStream(await _page!.ScreenshotDataAsync()));
            NavigationCompleted?.Invoke(this, e);
        }

        protected override void Dispose(bool disposing)
        {
            _ = _page?.CloseAsync();
            base.Dispose(disposing);
        }

        public async Task<string> ExecuteScriptAsync(string script)
        {
            var result = await _page!.EvaluateExpressionAsync<System.Text.Json.JsonElement?>(script);
            return result?.GetRawText() ?? "null";
        }
    }
}

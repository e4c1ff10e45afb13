/*
 * Runs the desktop program's Program.Main on one dedicated STA thread, finds its MainForm through
 * Application.OpenForms, and drives it by calling ProcessCmdKey for F9, F10 and F11 or by setting
 * the WebView2's Source. A class fixture starts the server as a child process once for all tests
 * and gathers its standard output lines, which the tests read to count device registrations. The
 * form and the browser do their work on other threads, so every check polls through WaitFor with a
 * 60-second limit instead of asserting at once. Dispose closes all open forms after each test and
 * waits until none remain, so the next Start finds exactly one MainForm. The saved base address
 * lives in a file under local application data that ServerConfig writes and several tests write or
 * delete.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace AldaDor.Desktop.Tests;

/// <summary>The jobs as a user runs them: Program.Main, its keys, the stand-in server of stubs/Server.</summary>
public class JobTests(JobTests.StandInServer server) : IClassFixture<JobTests.StandInServer>, IDisposable
{
    /// <summary>
    /// The server is started with this address as --urls, and the title check expects its host,
    /// 127.0.0.1.
    /// </summary>
    private const string Base = "http://127.0.0.1:5391";
    /// <summary>
    /// The static initializer runs once, so only one UI thread is ever started, and each array
    /// added here becomes one run of Program.Main.
    /// </summary>
    private static readonly BlockingCollection<string[]> Starts = StartUiThread();
    private static readonly string ConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldaDor", "server-url.txt");

    [Fact]
    public void StartWithoutArgumentLoadsSavedBaseAndRegistersTheDeviceOnce()
    {
        // The server's log is shared by the whole class, so only device lines after this count
        // belong to this test.
        var before = Devices().Length;
        ServerConfig.SaveBaseUrl(Base);
        var form = Start();
        var view = View(form);
        WaitFor(() => view.Source?.AbsoluteUri == Base + "/Sales");
        Assert.Equal("AldaDor — Masaüstü Kasa (127.0.0.1) · F9: Sunucu · F10: Müşteri Ekranı · F11: Tam Ekran", form.Text);
        WaitFor(() => FillsScreen(form));

        // The key that the server answered is kept, and every registration of this start sends it.
        var key = "";
        // ExecuteScriptAsync gives the JSON text of the value, so the text "null" means no key
        // yet, and a stored key keeps its quotes, which Registered trims.
        WaitFor(() => (key = view.ExecuteScriptAsync("localStorage.getItem('ok_desk_key')").Result) != "null");
        string[] Registered() => Devices().Skip(before).Where(l => l.StartsWith($"device {key.Trim('"')} |")).ToArray();
        WaitFor(() => Registered().Length == 1);
        Assert.Contains(" | Windows Masaüstü Kasa | Windows Masaüstü | ", Registered()[0]);
        form.Invoke(() => view.Source = new Uri(Base + "/Sales"));
        WaitFor(() => Registered().Length == 2);
        // Loading the page again registers again with the same key, and the fifth '|'-separated
        // field must match between both registrations.
        Assert.Equal(Registered()[0].Split('|')[4], Registered()[1].Split('|')[4]);

        form.Invoke(() => view.Source = new Uri(Base + "/Auth/Login"));
        WaitFor(() => view.Source!.AbsolutePath == "/Auth/Login");
        // Nothing signals a registration that never happens, so the test waits a fixed time before
        // checking that the login page added none.
        Thread.Sleep(2000);
        Assert.Equal(2, Registered().Length);
    }

    [Fact]
    public void F9SavesTheNormalizedBaseAndLoadsItsSalesPageButBlankOrNoUrlChangesNothing()
    {
        var form = Start("http://localhost:5391/Sales");
        Assert.Contains("(localhost)", form.Text);
        // The trailing slash is dropped, so Base + "/" is saved and loaded as Base.
        Answer(form, Base + "/");
        WaitFor(() => View(form).Source?.AbsoluteUri == Base + "/Sales");
        Assert.Equal(Base, File.ReadAllText(ConfigFile));
        Assert.Contains("(127.0.0.1)", form.Text);

        // With the file gone, a blank answer and an address containing a space must neither write
        // the file nor change the title.
        File.Delete(ConfigFile);
        Answer(form, " ");
        Answer(form, "kasa sunucu");
        Assert.False(File.Exists(ConfigFile));
        Assert.Contains("(127.0.0.1)", form.Text);
    }

    [Fact]
    public void F10OpensOneCustomerDisplayOnTheStartAuthority()
    {
        var form = Start(Base + "/Sales?kasa=1");
        // EndInvoke returns only after the key has been handled on the UI thread.
        form.EndInvoke(Press(form, Keys.F10));
        var display = Application.OpenForms.OfType<CustomerDisplayForm>().Single();
        WaitFor(() => View(display).Source?.AbsoluteUri == Base + "/CustomerDisplay");
        form.EndInvoke(Press(form, Keys.F10));
        Assert.Single(Application.OpenForms.OfType<CustomerDisplayForm>());
    }

    [Fact]
    public void F11TogglesTheBorderAndStaysMaximized()
    {
        var form = Start(Base + "/Sales");
        form.EndInvoke(Press(form, Keys.F11));
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        // Full screen is judged by the form's bounds matching the whole primary screen, not just
        // its working area.
        WaitFor(() => form.Bounds == Screen.PrimaryScreen.Bounds);
        form.EndInvoke(Press(form, Keys.F11));
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        WaitFor(() => FillsScreen(form));
    }

    [Fact]
    public void ServerConfigNormalizesSavesAndLoadsTheBase()
    {
        // Without a scheme, https is added, and spaces and a trailing slash are removed, while a
        // typed scheme keeps its case.
        Assert.Equal("https://kasa.example", ServerConfig.NormalizeBaseUrl(" kasa.example/ "));
        Assert.Equal("HTTP://kasa.example", ServerConfig.NormalizeBaseUrl("HTTP://kasa.example/"));
        ServerConfig.SaveBaseUrl(Base + "/");
        Assert.Equal(Base, ServerConfig.LoadSavedBaseUrl());
        // Contents that are only whitespace, or that are not an address, load as null.
        File.WriteAllText(ConfigFile, " \n");
        Assert.Null(ServerConfig.LoadSavedBaseUrl());
        File.WriteAllText(ConfigFile, "kasa sunucu");
        Assert.Null(ServerConfig.LoadSavedBaseUrl());
    }

    public void Dispose()
    {
        // Forms are closed last-opened first, for example the customer display before the main
        // form, each through Invoke on its own UI thread.
        foreach (var form in Application.OpenForms.OfType<Form>().Reverse().ToArray())
            form.Invoke(() => form.Close());
        WaitFor(() => Application.OpenForms.Count == 0);
    }

    private string[] Devices()
    {
        // Lines is filled from the process's output thread, so it is read under the same lock.
        lock (server.Lines) return server.Lines.Where(l => l.StartsWith("device ")).ToArray();
    }

    // Mono's Windows Forms posts every await's continuation to its first UI thread, so every
    // start runs Program.Main on that one thread.
    private static BlockingCollection<string[]> StartUiThread()
    {
        var starts = new BlockingCollection<string[]>();
        // Main is non-public and is found by reflection, and the thread takes the next arguments
        // only after that call returns.
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var thread = new Thread(() =>
        {
            foreach (var args in starts.GetConsumingEnumerable()) main.Invoke(null, [args]);
        }) { IsBackground = true };
        // The apartment state must be set before Start, and Windows Forms needs STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return starts;
    }

    private static MainForm Start(params string[] args)
    {
        Starts.Add(args);
        // A created handle is needed before Invoke or BeginInvoke can reach the form, and Single
        // relies on Dispose having closed the last test's forms.
        WaitFor(() => Application.OpenForms.OfType<MainForm>().Any(f => f.IsHandleCreated));
        return Application.OpenForms.OfType<MainForm>().Single();
    }

    /// <summary>
    /// ProcessCmdKey is protected and is called by reflection with an empty Message, and
    /// BeginInvoke returns at once, which Answer needs because F9 blocks on a modal dialog.
    /// </summary>
    private static IAsyncResult Press(MainForm form, Keys key) => form.BeginInvoke(() =>
        typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [new Message(), key]));

    // F9's dialog is modal: it is answered from the test's thread, as a user would.
    private static void Answer(MainForm form, string address)
    {
        var pressed = Press(form, Keys.F9);
        Form? dialog = null;
        // The dialog is found by its caption, polling because it appears only once the UI thread
        // handles F9.
        WaitFor(() => (dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "AldaDor Sunucu Adresi")) != null);
        dialog!.Invoke(() =>
        {
            dialog.Controls.OfType<TextBox>().Single().Text = address;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Kaydet ve Bağlan").PerformClick();
        });
        // This returns only after the dialog has closed and F9's handler has finished.
        form.EndInvoke(pressed);
    }

    // Mono reads WindowState back wrongly once a form is shown, so maximized is judged by the size
    // that the window manager gives the window.
    private static bool FillsScreen(Form form) =>
        form.Width >= Screen.PrimaryScreen.WorkingArea.Width && form.Height >= Screen.PrimaryScreen.WorkingArea.Height;

    private static WebView2 View(Form form) => form.Controls.OfType<WebView2>().Single();

    private static void WaitFor(Func<bool> done)
    {
        // The condition is checked every 100 ms, and the test fails once 60 seconds have passed.
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out");
    }

    /// <summary>stubs/Server, as the test command builds it, for the whole class.</summary>
    public sealed class StandInServer : IDisposable
    {
        public readonly List<string> Lines = [];
        /// <summary>
        /// The server's DLL is found five folders above the test's output directory and started
        /// with Base as its address.
        /// </summary>
        private readonly Process _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Server/bin/Debug/net10.0/Server.dll")}\" --urls {Base}")
        {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
        })!;

        public StandInServer()
        {
            // Data is null when the output stream closes, and that line is stored as empty.
            _process.OutputDataReceived += (_, e) => { lock (Lines) Lines.Add(e.Data ?? ""); };
            _process.BeginOutputReadLine();
            // The fixture waits until the server logs that it is listening, so no test can reach
            // it early.
            WaitFor(() => { lock (Lines) return Lines.Any(l => l.Contains("Now listening on")); });
        }

        public void Dispose() => _process.Kill();
    }
}

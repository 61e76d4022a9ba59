using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Egw3cxApp.Config;
using Egw3cxStubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Egw3cxApp.Tests;

/// <summary>
/// Both stand-ins on free ports of 127.0.0.1, fresh for each test, and settings pointing at them.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string User = "demo";
    public const string Password = "segreta";
    public const string Extension = "100";

    private EgwStub _egw;
    public readonly ThreeCxStub ThreeCx;
    private readonly int _egwPort = FreePort();
    private readonly int _threeCxPort = FreePort();

    public StandIns()
    {
        _egw = new EgwStub(User, Password, _egwPort);
        ThreeCx = new ThreeCxStub(User, Password, _threeCxPort);
        Directory.CreateDirectory(DataFile(""));
        foreach (var file in new[] { "settings.json", "sync_state.json", "browser.log" })
            File.Delete(DataFile(file));
    }

    public AppSettings Settings(string password = Password) => new()
    {
        EgwUrl = $"http://127.0.0.1:{_egwPort}/egroupware",
        EgwUser = User,
        EgwPassword = password,
        ThreeCxUrl = $"http://127.0.0.1:{_threeCxPort}",
        ThreeCxUser = User,
        ThreeCxPassword = password,
        ThreeCxExtension = Extension,
        SyncEnabled = false,
        StartWithWindows = false
    };

    /// <summary>The EGroupware password changed on the server: its stand-in starts again with it.</summary>
    public void RestartEgw(string password)
    {
        _egw.Dispose();
        _egw = new EgwStub(User, password, _egwPort);
    }

    /// <summary>A file of the program's data folder, where settings, sync state and logs go.</summary>
    public static string DataFile(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Egw3cxApp", name);

    /// <summary>The URLs that the browser stand-in (stubs/xdg-open) recorded.</summary>
    public static string[] OpenedUrls() =>
        File.Exists(DataFile("browser.log")) ? File.ReadAllLines(DataFile("browser.log")) : Array.Empty<string>();

    public static void WaitUntil(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            try
            {
                if (condition()) return;
            }
            catch (Exception) { } // not there yet: a form list changing, a file being written
            Thread.Sleep(100);
        }
        throw new TimeoutException("Condizione non raggiunta in " + seconds + " s");
    }

    public static T WaitFor<T>(Func<T?> probe) where T : class
    {
        T? found = null;
        WaitUntil(() => (found = probe()) != null);
        return found!;
    }

    public static T OpenForm<T>() where T : Form =>
        WaitFor(() => Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.Visible));

    /// <summary>Clicks the middle of a control with the X mouse, as a user does (xdotool).</summary>
    public static void Click(Control control)
    {
        var point = (System.Drawing.Point)control.Invoke(new Func<System.Drawing.Point>(() =>
            control.PointToScreen(new System.Drawing.Point(control.Width / 2, control.Height / 2))));
        System.Diagnostics.Process.Start("xdotool", $"mousemove {point.X} {point.Y} click 1")!.WaitForExit();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _egw.Dispose();
        ThreeCx.Dispose();
    }
}

/// <summary>
/// The one thread that runs every form of the tests, as the program runs all its forms on one UI
/// thread.
/// </summary>
public static class UiThread
{
    private static readonly BlockingCollection<Action> _jobs = new();

    static UiThread()
    {
        var thread = new Thread(() =>
        {
            foreach (var job in _jobs.GetConsumingEnumerable()) job();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static Task Run(Action job)
    {
        var done = new TaskCompletionSource<bool>();
        _jobs.Add(() =>
        {
            try
            {
                job();
                done.SetResult(true);
            }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }
}

/// <summary>
/// Runs MainForm as Program.Main does, with Application.Run on the UI thread.
/// </summary>
public sealed class RunningApp : IDisposable
{
    public readonly MainForm Form;
    private readonly Task _run;

    public RunningApp(AppSettings settings)
    {
        MainForm? form = null;
        var created = new ManualResetEventSlim();
        _run = UiThread.Run(() =>
        {
            form = new MainForm(settings);
            created.Set();
            Application.Run(form);
        });
        created.Wait();
        Form = form!;
        StandIns.WaitUntil(() => Form.IsHandleCreated);
    }

    public bool Ended => _run.IsCompleted;

    private ToolStripItemCollection TrayItems =>
        ((ContextMenuStrip)typeof(MainForm).GetField("_trayMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!).Items;

    public string TrayText(int index) => TrayItems[index].Text;

    public string TrayTip =>
        ((NotifyIcon)typeof(MainForm).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!).Text;

    /// <summary>Clicks a tray menu item on the UI thread.</summary>
    public void ClickTray(string text) =>
        Form.BeginInvoke(() => TrayItems.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick());

    public void Dispose()
    {
        if (!Ended)
        {
            Form.Invoke(() =>
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    dialog.Close();
            });
            ClickTray("Esci");
        }
        _run.Wait(10000);
    }
}

using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace App.Tests;

/// <summary>
/// Runs the tests' windows on one UI thread, as Program runs the main window (an X display is
/// needed), and answers the program's dispatch-map, tile and provisioning requests on this machine.
/// </summary>
internal static class Ui
{
    /// <summary>The program reads the service addresses once, so one server serves every test.</summary>
    public static readonly string Url;
    public static Func<HttpListenerRequest, (int Status, byte[] Body)> Answer = _ => (404, []);
    /// <summary>Mono runs the windows of a process on one UI thread, so every test's window opens on it.</summary>
    static readonly Control UiThread;

    // An explicit static constructor runs before any use of Ui, so no test sees it half set up.
    static Ui()
    {
        Url = Serve();
        UiThread = StartUiThread();
    }

    static string Serve()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener listener = new();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                (int status, byte[] body) = Answer(context.Request);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        string url = $"http://127.0.0.1:{port}";
        foreach (string name in new[] { "ROIP_DISPATCH_URL", "ROIP_PROVISIONING_URL", "ROIP_UPDATE_URL" })
            Environment.SetEnvironmentVariable(name, url);
        Environment.SetEnvironmentVariable("ROIP_TILE_URL", url + "/tiles/{z}/{x}/{y}.png");
        // The program's files go to a fresh folder (unless an earlier test already opened them).
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        return url;
    }

    /// <summary>Starts the program's data folder over with the given workspace.</summary>
    public static void Workspace(Roip.Dispatch.Workspace workspace)
    {
        _ = Url;
        Roip.Dispatch.WorkspaceStore store = new(StorageHelper.HistoryFolder);
        File.Delete(store.FilePath + ".bak");
        store.Save(workspace);
    }

    static Control StartUiThread()
    {
        using ManualResetEventSlim started = new();
        Control? control = null;
        Thread thread = new(() =>
        {
            WinFormsSetup.ApplyVisualDefaults();
            control = new Control();
            control.CreateControl();
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        return control!;
    }

    /// <summary>Opens the window, runs the steps once it is shown, then closes it.</summary>
    public static void Run(Func<Form> create, Func<Form, Task> steps)
    {
        TaskCompletionSource<bool> closed = new();
        UiThread.BeginInvoke(() =>
        {
            Exception? failure = null;
            try
            {
                Form form = create();
                form.Shown += async (_, _) =>
                {
                    try { await steps(form); }
                    catch (Exception exception) { failure = exception; }
                    form.Close();
                };
                form.FormClosed += (_, _) =>
                {
                    form.Dispose();
                    if (failure is null) closed.SetResult(true); else closed.SetException(failure);
                };
                form.Show();
            }
            catch (Exception exception) { closed.SetException(exception); }
        });
        Assert.True(closed.Task.Wait(TimeSpan.FromSeconds(90)));
    }

    public static async Task Until(Func<bool> condition, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), "line " + line);
    }

    public static IEnumerable<T> Find<T>(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Find<Control>(child).Prepend(child)).OfType<T>();

    public static Button Button(Control parent, string text) => Find<Button>(parent).First(button => button.Text == text);

    /// <summary>Presses a button that opens a URL prompt, types each text into it, notes whether OK
    /// takes it, and presses OK after the last.</summary>
    public static List<bool> Prompt(Button opener, params string[] texts)
    {
        List<bool> accepted = [];
        using System.Windows.Forms.Timer timer = new() { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal) is not { AcceptButton: Button ok } dialog) return;
            timer.Stop();
            foreach (string text in texts)
            {
                Find<TextBox>(dialog).Single().Text = text;
                accepted.Add(ok.Enabled);
            }
            ok.PerformClick();
        };
        timer.Start();
        opener.PerformClick();
        return accepted;
    }

    /// <summary>Drags with the real mouse (xdotool), from a point of the control, by the offset.</summary>
    public static async Task Drag(Control handle, Point from, Size by)
    {
        Point start = handle.PointToScreen(from);
        foreach (string step in new[] { $"mousemove {start.X} {start.Y} mousedown 1", $"mousemove {start.X + by.Width / 2} {start.Y + by.Height / 2}",
            $"mousemove {start.X + by.Width} {start.Y + by.Height}", "mouseup 1" })
        {
            using Process xdotool = Process.Start("xdotool", step);
            while (!xdotool.HasExited) await Task.Delay(20);
            await Task.Delay(150);
        }
    }
}

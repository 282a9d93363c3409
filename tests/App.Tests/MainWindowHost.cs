using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static VoiceServer;

namespace App.Tests;

/// <summary>
/// Runs windows as Program does, on their own UI thread, with a fresh data folder, the speaker
/// WAV in a temporary file, and a provisioning reply (with the logo it names) served on this machine,
/// where a test's Answer also serves the dispatch map and the tiles.
/// </summary>
internal sealed class MainWindowHost : IDisposable
{
    private static readonly byte[] Logo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    private static readonly HttpListener Listener = new();
    // The map client and the tile cache read their addresses once, so one server serves every test.
    public static readonly string Url = "http://127.0.0.1:" + FreePort();
    private static MainWindowHost? current;

    // Mono runs the windows of a process on one thread: every window gets it in turn.
    private static readonly BlockingCollection<Action> UiWork = new();

    static MainWindowHost()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
        Listener.Prefixes.Add(Url + "/");
        Listener.Start();
        _ = Task.Run(ServeAsync);
        Environment.SetEnvironmentVariable("ROIP_PROVISIONING_URL", Url);
        Environment.SetEnvironmentVariable("ROIP_DISPATCH_URL", Url);
        Environment.SetEnvironmentVariable("ROIP_UPDATE_URL", Url);
        Environment.SetEnvironmentVariable("ROIP_TILE_URL", Url + "/tiles/{z}/{x}/{y}.png");
        Thread thread = new(() =>
        {
            WinFormsSetup.ApplyVisualDefaults();
            foreach (Action work in UiWork.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public MainWindowHost()
    {
        current = this;
        Environment.SetEnvironmentVariable("ROIP_AUDIO_OUT", SpeakerFile);
        if (Directory.Exists(StorageHelper.DataFolder)) Directory.Delete(StorageHelper.DataFolder, true);
        Directory.CreateDirectory(StorageHelper.DataFolder);
    }

    public string SpeakerFile { get; } = Temp() + ".wav";
    public string Reply { get; set; } = "";
    /// <summary>Answers the requests other than provisioning and the logo.</summary>
    public Func<HttpListenerRequest, (int Status, byte[] Body)> Answer { get; set; } = _ => (404, []);

    public static string Temp() => Path.Combine(Path.GetTempPath(), "roip-app-" + Guid.NewGuid().ToString("N"));

    /// <summary>A reply naming channels (id, name, port) on this machine, each with its own login.</summary>
    public string Provisioning(bool linked, params (string Id, string Name, int Port)[] channels) =>
        $"{{\"linked\": {(linked ? "true" : "false")}, \"logo_url\": \"{Url}/logo.png\", \"channels\": [" + string.Join(",", channels.Select(channel =>
            $"{{\"id\": \"{channel.Id}\", \"name\": \"{channel.Name}\", \"host\": \"localhost\", \"port\": {channel.Port}, \"login\": \"console-{channel.Id}\", \"password\": \"{VoiceServer.Password}\"}}")) + "]}";

    /// <summary>Shows the form, runs the script on its UI thread, then closes it as the user does.</summary>
    public static void Run<T>(Func<T> create, Func<T, Task> script) where T : Form
    {
        Exception? failure = null;
        using ManualResetEventSlim closed = new();
        UiWork.Add(() =>
        {
            try
            {
                using T form = create();
                form.Shown += async (_, _) =>
                {
                    try { await script(form); }
                    catch (Exception exception) { failure = exception; }
                    form.Close();
                };
                Application.Run(form);
            }
            catch (Exception exception)
            {
                failure ??= exception;
            }
            closed.Set();
        });
        Assert.True(closed.Wait(TimeSpan.FromSeconds(60)), "the window did not close");
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    public static void Run(Func<Security.MainForm, Task> script) => Run(() => new Security.MainForm(), script);

    public static void Raise(Control control, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [e]);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public static Button ButtonOf(Control parent, string text) => Descendants(parent).OfType<Button>().Single(button => button.Text == text);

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
                Descendants(dialog).OfType<TextBox>().Single().Text = text;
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

    /// <summary>The loudest sample the speaker WAV holds past the given byte offset.</summary>
    public int LoudestSince(long offset)
    {
        using FileStream file = new(SpeakerFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
        byte[] data = new byte[Math.Max(0, file.Length - Math.Max(offset, 44))];
        file.Position = Math.Max(offset, 44);
        int read = file.Read(data, 0, data.Length);
        int loudest = 0;
        for (int i = 0; i + 1 < read; i += 2) loudest = Math.Max(loudest, Math.Abs((int)BitConverter.ToInt16(data, i)));
        return loudest;
    }

    public long SpeakerLength => File.Exists(SpeakerFile) ? new FileInfo(SpeakerFile).Length : 0;

    public void Dispose() => current = null;

    private static async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context = await Listener.GetContextAsync();
            string path = context.Request.Url!.AbsolutePath;
            (int status, byte[] body) = current is not { } host ? (404, [])
                : path == "/logo.png" ? (200, Logo)
                : path == "/api/provisioning" ? (200, Encoding.UTF8.GetBytes(host.Reply))
                : host.Answer(context.Request);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}

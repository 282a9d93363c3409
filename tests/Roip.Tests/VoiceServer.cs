/*
 * Starts a voice server for each instance through a shell script, and gives tests shared helpers:
 * a free loopback port, a polling wait, a synthetic Opus frame and connection definitions. The
 * constructor picks the port, finds the script, and runs it with the data folder, port and
 * password, requiring exit code 0. The script has to leave the server running and write its
 * process id to murmurd.pid, which Dispose reads to stop it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Concentus;
using Concentus.Enums;
using Roip.Dispatch;
using Xunit;

/// <summary>
/// Debian's mumble-server, started by stubs/voice-server.sh on a free port, and the helpers that the
/// library and App tests share.
/// </summary>
public sealed class VoiceServer : IDisposable
{
    public const string Password = "letmein";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "roip-voice-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }

    public VoiceServer()
    {
        Port = FreePort();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "voice-server.sh"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("bash", $"stubs/voice-server.sh {folder} {Port}") { WorkingDirectory = root, UseShellExecute = false };
        start.EnvironmentVariables["VOICE_SERVER_PASSWORD"] = Password;
        using var script = Process.Start(start)!;
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
    }

    public static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free port, which is read back and
        // released for the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 20 ms and fails the test through Assert once the given seconds have passed.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>One 20 ms Opus frame of a tone.</summary>
    public static byte[] OpusFrame()
    {
        var encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        // 960 samples at 48000 Hz is 20 ms, and a sine with step 0.1 and amplitude 8000 makes the
        // tone.
        var pcm = Enumerable.Range(0, 960).Select(i => (short)(8000 * Math.Sin(i * 0.1))).ToArray();
        var opus = new byte[1000];
        // Encode returns the number of bytes written, so only that prefix of the 1000-byte buffer
        // is returned.
        return opus.AsSpan(0, encoder.Encode(pcm, 960, opus, opus.Length)).ToArray();
    }

    public ServerDefinition Server(string login, string password = Password) => new(login, login, "127.0.0.1", Port, login, password, 0);

    public void Dispose()
    {
        // The server writes into its folder until it has gone.
        using var murmurd = Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(folder, "murmurd.pid"))));
        murmurd.Kill();
        murmurd.WaitForExit();
        Directory.Delete(folder, true);
    }
}

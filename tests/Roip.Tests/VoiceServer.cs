using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Roip.Dispatch;
using Xunit;

/// <summary>Debian's mumble-server, started by stubs/voice-server.sh on a free port.</summary>
public sealed class VoiceServer : IDisposable
{
    public const string Password = "letmein";
    private readonly string folder = Path.Combine(Path.GetTempPath(), "roip-voice-" + Guid.NewGuid().ToString("N"));
    public int Port { get; }

    public VoiceServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "voice-server.sh"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("bash", $"stubs/voice-server.sh {folder} {Port}") { WorkingDirectory = root, UseShellExecute = false };
        start.EnvironmentVariables["VOICE_SERVER_PASSWORD"] = Password;
        using var script = Process.Start(start)!;
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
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

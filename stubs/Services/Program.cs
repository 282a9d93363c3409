// Stand-in for the provisioning service, the dispatch-map service, the update server, the map tile
// server and the logo host, on http://127.0.0.1:PORT/, for running the program on this machine.
// Usage: mono Services.exe PORT PROVISIONING.json MAP.json INSTALLER.exe
// The two JSON files are the reply bodies and are read again on each request, so an edit (for
// example "linked": true) shows in the next reply. The update feed is computed from the installer.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Security.Cryptography;
using System.Text;

if (args.Length != 4)
{
    Console.Error.WriteLine("usage: mono Services.exe PORT PROVISIONING.json MAP.json INSTALLER.exe");
    return 2;
}
var (provisioningFile, mapFile, installerFile) = (args[1], args[2], args[3]);
const string Release = "/Telrotro/ROIP-Dispatch/release/android-arm64";
var tile = Png(256, 256, Color.Gainsboro);
var logo = Png(64, 64, Color.SteelBlue);
// SHA-256 hex of the tokens authorized through /v1/authorize; kept until the program stops.
var authorized = new HashSet<string>();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine("Services listening on " + listener.Prefixes.First());
while (true)
{
    var context = listener.GetContext();
    ThreadPool.QueueUserWorkItem(_ => Serve(context));
}

void Serve(HttpListenerContext context)
{
    var response = context.Response;
    (int Status, string Type, byte[] Body) answer;
    try { answer = Answer(context.Request); }
    catch (Exception exception) { answer = (500, "text/plain", Encoding.UTF8.GetBytes(exception.Message)); }
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.RawUrl} -> {answer.Status}");
    try
    {
        response.StatusCode = answer.Status;
        response.ContentType = answer.Type;
        response.ContentLength64 = answer.Body.Length;
        response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
        response.Close();
    }
    catch (Exception exception) when (exception is HttpListenerException or IOException) { }
}

(int, string, byte[]) Answer(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath;
    var parts = path.Split('/');
    if (path == "/api/provisioning")
        return (200, "application/json", File.ReadAllBytes(provisioningFile));
    if (parts.Length == 5 && path.StartsWith("/v1/authorize/", StringComparison.Ordinal))
    {
        var hash = parts[4];
        // What the user does in the browser: the device uid is not checked.
        lock (authorized) authorized.Add(hash.ToLowerInvariant());
        return (200, "text/html", Encoding.UTF8.GetBytes("<html><body><p>Dispatch map authorized.</p></body></html>"));
    }
    if (path == "/v1/dispatch/config")
    {
        var header = request.Headers["Authorization"] ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
        lock (authorized)
            if (!authorized.Contains(Sha256Hex(Encoding.ASCII.GetBytes(token))))
                return (401, "text/plain", Encoding.UTF8.GetBytes("not authorized"));
        return (200, "application/json", File.ReadAllBytes(mapFile));
    }
    if (parts.Length == 5 && path.StartsWith("/tiles/", StringComparison.Ordinal) && path.EndsWith(".png", StringComparison.Ordinal))
        return (200, "image/png", tile);
    if (path == "/logo.png")
        return (200, "image/png", logo);
    if (path == Release + ".json")
    {
        var bytes = File.ReadAllBytes(installerFile);
        var version = FileVersionInfo.GetVersionInfo(installerFile);
        // The feed names the installer under the address it was asked at, as the updater expects.
        var feed = $$"""
            {"schemaVersion": "{{new Uri(request.Url, Release + ".apk").AbsoluteUri}}",
             "version": "{{version.FileMajorPart}}.{{version.FileMinorPart}}.{{version.FileBuildPart}}",
             "sha256": "{{Sha256Hex(bytes)}}", "bytes": {{bytes.Length}},
             "notes": "Stand-in installer {{Path.GetFileName(installerFile)}}"}
            """;
        return (200, "application/json", Encoding.UTF8.GetBytes(feed));
    }
    if (path == Release + ".apk")
        return (200, "application/octet-stream", File.ReadAllBytes(installerFile));
    return (404, "text/plain", Encoding.UTF8.GetBytes("not found"));
}

static string Sha256Hex(byte[] data)
{
    using var sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
}

static byte[] Png(int width, int height, Color color)
{
    using var bitmap = new Bitmap(width, height);
    using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
    using var stream = new MemoryStream();
    bitmap.Save(stream, ImageFormat.Png);
    return stream.ToArray();
}

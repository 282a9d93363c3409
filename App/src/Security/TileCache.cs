namespace App.Security;

/// <summary>One map tile: its zoom level, column and row.</summary>
internal readonly record struct TileKey(int Zoom, int X, int Y);

/// <summary>
/// Map tiles kept on disk under directory/zoom/x/y.png. A tile missing there is downloaded from the
/// tile source, a {z}/{x}/{y} address template taken from ROIP_TILE_URL when it is set.
/// </summary>
internal sealed class TileCache(string directory) : IDisposable
{
    private static readonly string Source = Environment.GetEnvironmentVariable("ROIP_TILE_URL") ?? "https://tile.openstreetmap.org/{z}/{x}/{y}.png";
    private readonly HttpClient http = CreateHttp();

    /// <summary>The tile's bitmap, or null when neither the cache nor the source has a usable one.</summary>
    public async Task<Bitmap?> LoadAsync(TileKey key, CancellationToken token)
    {
        string path = Path.Combine(directory, key.Zoom.ToString(), key.X.ToString(), key.Y + ".png");
        try
        {
            if (File.Exists(path)) return Decode(File.ReadAllBytes(path));
            Uri address = new(Source.Replace("{z}", key.Zoom.ToString()).Replace("{x}", key.X.ToString()).Replace("{y}", key.Y.ToString()));
            // Tiles are capped at 1 MiB; a tile that does not decode is not cached.
            byte[] bytes = await StorageHelper.DownloadBytesAsync(http, address, 1048576, token);
            Bitmap bitmap = Decode(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path + ".tmp", bytes);
            File.Move(path + ".tmp", path, true);
            return bitmap;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or ArgumentException
            || exception is OperationCanceledException && !token.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose() => http.Dispose();

    private static Bitmap Decode(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        using Image image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    /// <summary>Public tile servers refuse requests that do not name their program.</summary>
    private static HttpClient CreateHttp()
    {
        HttpClient client = StorageHelper.CreateHttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd(typeof(TileCache).Assembly.GetName().Name + "/" + typeof(TileCache).Assembly.GetName().Version);
        return client;
    }
}

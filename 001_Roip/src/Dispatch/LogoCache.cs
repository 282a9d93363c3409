using System.Text;

namespace Roip.Dispatch;

public sealed class LogoCache {
    private string cacheDirectory;
    private readonly SemaphoreSlim gate = new(1, 1);

    public LogoCache(string directory) {
        cacheDirectory = directory;
    }

    public string? CurrentPath {
        get {
            try {
                var name = File.ReadAllText(Path.Combine(cacheDirectory, "current"));
                return name == Path.GetFileName(name) && File.Exists(Path.Combine(cacheDirectory, name)) ? Path.Combine(cacheDirectory, name) : null;
            } catch (IOException) {
                return null;
            }
        }
    }

    public async Task<string?> ResolveAsync(string url, Func<Uri, CancellationToken, Task<byte[]>> download, Func<byte[], bool> validate, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(url)) return CurrentPath;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) throw new InvalidDataException("Logo URL is not valid.");
        await gate.WaitAsync(ct);
        try {
            Directory.CreateDirectory(cacheDirectory);
            var fileName = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png";
            var file = Path.Combine(cacheDirectory, fileName);
            if (!File.Exists(file)) {
                var bytes = await download(uri, ct);
                if (bytes.Length > 5 * 1024 * 1024 || !validate(bytes)) throw new InvalidDataException("Logo is not a supported PNG image.");
                var temp = file + ".download";
                await File.WriteAllBytesAsync(temp, bytes, ct);
                File.Move(temp, file, true);
            }
            var currentTemp = Path.Combine(cacheDirectory, "current.tmp");
            await File.WriteAllTextAsync(currentTemp, fileName, ct);
            File.Move(currentTemp, Path.Combine(cacheDirectory, "current"), true);
            foreach (var old in Directory.EnumerateFiles(cacheDirectory, "*.png").Where(b => b != file)) {
                try { File.Delete(old); } catch (IOException) { }
            }
            return file;
        } finally {
            gate.Release();
        }
    }
}

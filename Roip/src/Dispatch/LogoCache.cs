using System.Security.Cryptography;
using System.Text;

namespace Roip.Dispatch;

/// <summary>
/// Caches organisation logos as complete files. The POST rendering can replace files in
/// the WPF cache every few seconds while the image decoder is asynchronously opening them,
/// which produces unrelated intermittent I/O failures. Here WPF always opens an immutable
/// file; changes use a new name and the single current file is then published atomically.
/// </summary>
public sealed class LogoCache
{
    private string directory;
    private readonly SemaphoreSlim gate = new(1, 1);
    public LogoCache(string directory) => this.directory = directory;
    public string? CurrentPath
    {
        get
        {
            try
            {
                // The pointer file holds only a bare file name; anything with a directory part is
                // rejected so the cache never resolves outside its own directory.
                var name = File.ReadAllText(Path.Combine(directory, "current.txt"));
                return name == Path.GetFileName(name)
                    && File.Exists(Path.Combine(directory, name)) ? Path.Combine(directory, name) : null;
            }
            catch (IOException) { return null; }
        }
    }

    public async Task<string?> ResolveAsync(string? url,
        Func<Uri, CancellationToken, Task<byte[]>> download, Func<byte[], bool> validate, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url)) return CurrentPath;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
            throw new InvalidDataException("Logo URL is not HTTP/HTTPS.");
        // Serialises resolves so two calls cannot write the same temporary or pointer file at
        // once.
        await gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(directory);
            // The file name is the SHA-256 of the URL, so an unchanged URL reuses the existing
            // file and a new URL always gets a new, never-rewritten name.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ".png";
            var path = Path.Combine(directory, key);
            if (!File.Exists(path))
            {
                var bytes = await download(uri, ct);
                if (bytes.Length > 5 * 1024 * 1024 || !validate(bytes))
                    throw new InvalidDataException("Logo is invalid or larger than 5 MB.");
                // Writing to a temporary name and then moving means a reader only ever sees a
                // complete logo file.
                var temp = path + ".tmp";
                await File.WriteAllBytesAsync(temp, bytes, ct);
                File.Move(temp, path, true);
            }
            // The current-file pointer is published the same way, after the logo exists, so
            // CurrentPath never names a file that is still being written.
            var pointer = Path.Combine(directory, "current.tmp");
            await File.WriteAllTextAsync(pointer, key, ct);
            File.Move(pointer, Path.Combine(directory, "current.txt"), true);
            foreach (var old in Directory.EnumerateFiles(directory, "*.png").Where(p => p != path))
            {
                // A logo still open by a reader fails to delete; it stays and is retried on the
                // next resolve.
                try { File.Delete(old); } catch (IOException) { }
            }
            return path;
        }
        finally { gate.Release(); }
    }
}

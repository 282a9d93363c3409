/*
 * Uses one HttpClient whose handler does not follow redirects, so GetAsync sees every 3xx
 * response. GetAsync follows at most five, checking each target with ValidateUrl before requesting
 * it. CheckAsync and DownloadAsync both stream the response body through CopyAsync with a byte
 * limit: the feed's fixed maximum, or the release's stated size. VerifyFileAsync is separate and
 * afterwards checks the saved file's length and SHA-256.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Roip.Dispatch;

namespace App;

/// <summary>
/// Reads the release feed and downloads the installer it names. Redirects are followed by hand, and
/// only to addresses that <see cref="UpdateRelease.ValidateUrl"/> accepts.
/// </summary>
internal sealed class UpdateClient(HttpClient http)
{
    /// <summary>
    /// With automatic redirects on, the handler would follow 3xx responses itself, and no target
    /// would pass through ValidateUrl.
    /// </summary>
    public static HttpClient CreateHttp() => new(new HttpClientHandler { AllowAutoRedirect = false });

    public async Task<UpdateRelease> CheckAsync(CancellationToken token)
    {
        using var response = await GetAsync(UpdateRelease.Feed, token);
        using var body = new MemoryStream();
        await CopyAsync(response, body, UpdateRelease.MaximumPublicJsonBytes, null, token);
        return UpdateRelease.Parse(Encoding.UTF8.GetString(body.ToArray()));
    }

    /// <summary>Downloads the release's installer to path, reporting the share done in percent.</summary>
    public async Task DownloadAsync(UpdateRelease release, string path, IProgress<int> progress, CancellationToken token)
    {
        using var response = await GetAsync(release.Url, token);
        // CreateNew throws if the file already exists, so an existing file is never overwritten.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        // Progress is done × 100 / Size; 3 MB of 12 MB reports 25. With Size 0, any byte fails
        // CopyAsync's limit check before this division runs.
        await CopyAsync(response, file, release.Size, done => progress.Report((int)(done * 100 / release.Size)), token);
    }

    public static async Task VerifyFileAsync(string path, string sha256, long size, CancellationToken token)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // A wrong length fails before any hashing is done.
        if (file.Length != size) throw new InvalidDataException("The downloaded file has the wrong size.");
        using var hash = SHA256.Create();
        var buffer = new byte[81920];
        int read;
        while ((read = await file.ReadAsync(buffer, 0, buffer.Length, token)) > 0) hash.TransformBlock(buffer, 0, read, null, 0);
        hash.TransformFinalBlock(buffer, 0, 0);
        // The hex comparison ignores case, so the expected hash may be upper or lower case.
        if (!Convert.ToHexString(hash.Hash).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded file does not match its SHA-256.");
    }

    private async Task<HttpResponseMessage> GetAsync(Uri address, CancellationToken token)
    {
        for (var redirects = 0; ; redirects++)
        {
            var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
            var status = (int)response.StatusCode;
            // Any non-3xx response, or a 3xx without Location, ends the loop.
            // EnsureSuccessStatusCode then throws for anything outside 2xx, such as a 304.
            if (status is < 300 or > 399 || response.Headers.Location is null)
            {
                response.EnsureSuccessStatusCode();
                return response;
            }
            response.Dispose();
            // The check runs on the sixth 3xx response (redirects 0 to 5), so exactly five
            // redirects are followed.
            if (redirects == 5) throw new HttpRequestException("Too many redirects.");
            // Resolving against the current address also accepts a relative Location.
            address = new Uri(address, response.Headers.Location);
            UpdateRelease.ValidateUrl(address);
        }
    }

    /// <summary>Copies the body into target, failing once it passes limit bytes.</summary>
    private static async Task CopyAsync(HttpResponseMessage response, Stream target, long limit, Action<long>? copied, CancellationToken token)
    {
        using var body = await response.Content.ReadAsStreamAsync(token);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
        {
            done += read;
            // The limit is checked before writing, so no bytes beyond it ever reach target.
            if (done > limit) throw new InvalidDataException("The download is larger than announced.");
            await target.WriteAsync(buffer, 0, read, token);
            copied?.Invoke(done);
        }
    }
}

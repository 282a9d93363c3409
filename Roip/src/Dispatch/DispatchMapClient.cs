/*
 * Fetches an encrypted dispatch configuration from an HTTP service and builds authorization links,
 * both keyed by a 64-character lowercase hex token. CreateToken produces a token that IsValidKey
 * accepts. CreateAuthorizationUri puts only the token's SHA-256 hash in the link, while FetchAsync
 * sends the raw token as a bearer credential. FetchAsync passes the size-capped body to
 * DispatchMapSnapshot.Parse and returns null when the server refuses the token.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Roip.Dispatch;

public sealed class DispatchMapClient {
    private static readonly Uri BaseUri = new(Environment.GetEnvironmentVariable("ROIP_DISPATCH_URL") ?? "http://203.0.113.10:8080");
    private static readonly Uri ConfigUri = new(BaseUri, "v1/dispatch/config");
    /// <summary>
    /// The 4 MiB cap (4,194,304 bytes) is checked against both the declared Content-Length and the
    /// bytes actually read.
    /// </summary>
    private const long MaxEncryptedBytes = 4 * 1024 * 1024;
    private readonly HttpClient http;

    public DispatchMapClient(HttpClient http) {
        this.http = http;
    }

    public static HttpClient CreateHttp() {
        // A 3xx response is not followed, so it reaches EnsureSuccessStatusCode and throws. The
        // timeout is infinite because FetchAsync applies its own 12-second limit per attempt.
        return new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false
        }) {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public static bool IsValidKey(string? key) {
        // Uppercase hex fails this check, which matches CreateToken's lowercased output.
        return key is { Length: 64 } && key.All(b => b is >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    public static string CreateToken() {
        // 32 random bytes become exactly 64 lowercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    public static Uri CreateAuthorizationUri(string uid, string token) {
        ArgumentException.ThrowIfNullOrWhiteSpace(uid, nameof(uid));
        if (!IsValidKey(token)) {
            throw new ArgumentException("Authorization token is invalid.", nameof(token));
        }
        // The hash is 64 lowercase hex characters, so the raw token never appears in the URI.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(token))).ToLowerInvariant();
        return new Uri($"{BaseUri}v1/authorize/{Uri.EscapeDataString(uid)}/{hash}");
    }

    public async Task<DispatchMapSnapshot?> FetchAsync(string key, CancellationToken cancellationToken) {
        if (!IsValidKey(key)) {
            throw new ArgumentException("Dispatch authorization token is invalid.", nameof(key));
        }
        // One deadline, either caller cancellation or 12 seconds, covers the headers, the body
        // stream and every read.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attemptCts.CancelAfter(TimeSpan.FromSeconds(12));
        using var request = new HttpRequestMessage(HttpMethod.Get, ConfigUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-roip-dispatch-v1"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };

        // ResponseHeadersRead returns before the body is buffered, so the length check can reject
        // a large response before it is downloaded.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token).ConfigureAwait(false);
        // A refused token yields null rather than an exception; every other non-success status
        // throws on the next line.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) {
            return null;
        }
        response.EnsureSuccessStatusCode();
        // Without a Content-Length this pattern is false, and only the loop's running check
        // applies.
        if (response.Content.Headers.ContentLength is > MaxEncryptedBytes) {
            throw new InvalidDataException("Dispatch configuration response is too large.");
        }
        using var memory = new MemoryStream();
        using var body = await response.Content.ReadAsStreamAsync(attemptCts.Token).ConfigureAwait(false);
        var buffer = new byte[8192];
        int count;
        while ((count = await body.ReadAsync(buffer, attemptCts.Token).ConfigureAwait(false)) > 0) {
            // For example, with 4,190,000 bytes already buffered, a further 8,192 would exceed the
            // cap, so the method throws before writing them.
            if (memory.Length + count > MaxEncryptedBytes) {
                throw new InvalidDataException("Dispatch configuration response is too large.");
            }
            memory.Write(buffer, 0, count);
        }
        return DispatchMapSnapshot.Parse(memory.ToArray());
    }
}

// Newer .NET members that the code calls and that .NET Framework 4.8 (with the Polyfill package)
// lacks, as extension members over the framework's own.
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace System.Net.Security
{
    /// <summary>
    /// Holds only TargetHost, the one option the handshake extension below reads.
    /// </summary>
    public sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
    }
}

namespace Roip
{
    public static class NetFrameworkCompat
    {
        extension(SslStream stream)
        {
            // The registration disposes the stream when the token is cancelled. That makes the
            // token-less handshake fail, and the stream cannot be used afterwards.
            public async Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken token)
            {
                // The framework's handshake takes no token: cancelling closes the stream under it.
                using (token.Register(stream.Dispose))
                {
                    // Any failure that happens after cancellation is rethrown as
                    // OperationCanceledException; other failures propagate unchanged.
                    try { await stream.AuthenticateAsClientAsync(options.TargetHost).ConfigureAwait(false); }
                    catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                }
            }
        }

        extension<T>(ChannelReader<T> reader)
        {
            public async IAsyncEnumerable<T> ReadAllAsync([EnumeratorCancellation] CancellationToken token = default)
            {
                // Drains everything readable before waiting again. The loop ends once the writer
                // completes and the channel is empty.
                while (await reader.WaitToReadAsync(token).ConfigureAwait(false))
                    while (reader.TryRead(out var item))
                        yield return item;
            }
        }

        extension(double)
        {
            // Returns false for NaN and for both infinities.
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(Path)
        {
            // With '/' as the separator, only a leading slash counts. Otherwise a drive letter
            // plus separator ("C:\x", "C:/x") or a path starting with "\\" counts. "C:x" is
            // relative to the drive's current folder and gives false.
            public static bool IsPathFullyQualified(string path) =>
                Path.DirectorySeparatorChar == '/'
                    ? path.StartsWith("/", StringComparison.Ordinal)
                    : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal);
        }
    }
}

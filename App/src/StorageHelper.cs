/*
 * Provides per-user storage and networking helpers rooted in a folder under local application
 * data. A registry value gives a stable machine id. Secrets are DPAPI-encrypted for the current
 * user and written through a temporary file. A locked, size-rotated log records messages.
 * Downloads are capped by both the declared length and the bytes actually read.
 */
using System;
using System.IO;
using System.Net.Http;
using App.Text;

namespace App;

internal static class StorageHelper
{
    public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetText18());
    /// <summary>
    /// Serializes AppendLog across threads so that rotation and appending don't interleave.
    /// </summary>
    private static readonly object LogLock = new();

    public static string DefaultHistoryDirectory
    {
        get => Path.Combine(DataFolder, StringTable.GetText8());
    }

    public static string GetOrCreateMachineId()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.GetText9());
        // Regenerates when the value is missing, not a string or blank, so a damaged entry is
        // replaced rather than returned.
        if (key.GetValue(StringTable.GetText10()) is not string machineId || string.IsNullOrWhiteSpace(machineId))
        {
            machineId = Guid.NewGuid().ToString(StringTable.GetText11()).Substring(0, 16).ToUpperInvariant();
            key.SetValue(StringTable.GetText10(), machineId);
        }

        return machineId;
    }

    public static System.Net.Http.HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All
        };
        return new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestHeaders = { CacheControl = new() { NoCache = true, NoStore = true } }
        };
    }

    public static async System.Threading.Tasks.Task<byte[]> DownloadBytesAsync(System.Net.Http.HttpClient client, Uri address, int maxBytes, System.Threading.CancellationToken token)
    {
        // The linked source cancels on the caller's token or after 15 seconds, bounding the body
        // read loop as well as the request.
        using var timeoutSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await client.GetAsync(address, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token);
        response.EnsureSuccessStatusCode();
        var contentLength = response.Content.Headers.ContentLength;
        // A missing Content-Length gives null, which makes the lifted comparison false, so
        // enforcement falls to the read loop.
        if (contentLength > maxBytes)
        {
            throw new System.IO.InvalidDataException(StringTable.GetText138());
        }

        using var stream = await response.Content.ReadAsStreamAsync(timeoutSource.Token);
        using var buffered = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, timeoutSource.Token)) > 0)
        {
            // The check comes before writing: with maxBytes 10000 and 9000 already buffered, a
            // further 8192-byte chunk throws rather than exceeding the cap.
            if (buffered.Length + read > maxBytes)
            {
                throw new System.IO.InvalidDataException(StringTable.GetText138());
            }

            buffered.Write(buffer, 0, read);
        }

        return buffered.ToArray();
    }

    public static void SaveSecret(string secret)
    {
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(secret), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var path = Path.Combine(DataFolder, StringTable.GetText12());
        // Writing a side file and then moving it over the target leaves the previous secret intact
        // if the write fails.
        File.WriteAllBytes(path + StringTable.GetText13(), protectedBytes);
        File.Move(path + StringTable.GetText13(), path, overwrite: true);
    }

    public static string? LoadSecret()
    {
        try
        {
            return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(DataFolder, StringTable.GetText12())), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is System.IO.IOException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public static void AppendLog(string message)
    {
        lock (LogLock)
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                var logPath = Path.Combine(DataFolder, StringTable.GetText14());
                // Past 2 MiB (2,097,152 bytes) the log moves to a single backup name, replacing
                // any earlier backup.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 2 * 1048576)
                {
                    File.Move(logPath, logPath + StringTable.GetText15(), overwrite: true);
                }

                File.AppendAllText(logPath, DateTimeOffset.Now.ToString(StringTable.GetText16()) + StringTable.GetText17() + message + Environment.NewLine);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

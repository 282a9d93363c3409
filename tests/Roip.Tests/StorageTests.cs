/*
 * Tests run the workspace store and the logo cache against a new random folder under the system
 * temp directory. Each test instance creates that folder in a field initializer, and Dispose
 * deletes it recursively. The workspace test walks a fallback chain: the saved file, then the .bak
 * copy, then defaults. The logo test counts downloads to show caching, and checks that refused
 * images leave the current file alone.
 */
using Roip.Dispatch;
using Xunit;

public class StorageTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void WorkspaceLoadsSavedThenBackupThenDefaults()
    {
        var store = new WorkspaceStore(folder);
        // A store on an empty folder loads defaults, and the test expects 0x91 as the default key.
        Assert.Equal(0x91, store.Load().PttKey);
        store.Save(new Workspace { PttKey = 1, Channels = [new OpenChannel { Key = "k", Transmit = true }] });
        store.Save(new Workspace { PttKey = 2, MapFilter = "Trackers" });
        var loaded = store.Load();
        Assert.Equal((2, "Trackers"), (loaded.PttKey, loaded.MapFilter));
        // Corrupting the main file makes Load fall back to the .bak copy, which holds the save
        // before last, so PttKey is 1 and its transmitting channel survives.
        File.WriteAllText(store.FilePath, "{broken");
        loaded = store.Load();
        Assert.Equal(1, loaded.PttKey);
        Assert.True(loaded.Channels.Single().Transmit);
        // With the backup empty too, Load returns defaults, seen here through the map filter.
        File.WriteAllText(store.FilePath + ".bak", "");
        Assert.Equal(FilterFunctionsExtensions.DefaultFilter, store.Load().MapFilter);
    }

    [Fact]
    public async Task LogoCacheDownloadsOnceKeepsCurrentAndRefusesBadImages()
    {
        var cache = new LogoCache(folder);
        var downloads = 0;
        Task<byte[]> Download(Uri uri, CancellationToken token) { downloads++; return Task.FromResult(new byte[] { 1, 2 }); }
        // An empty address resolves to null without calling Download.
        Assert.Null(await cache.ResolveAsync("", Download, _ => true, default));
        var first = await cache.ResolveAsync("https://x.test/a.png", Download, _ => true, default);
        Assert.Equal(first, await cache.ResolveAsync("https://x.test/a.png", Download, _ => true, default));
        Assert.Equal(1, downloads);
        // A null address returns the path already held rather than clearing it.
        Assert.Equal(first, await cache.ResolveAsync(null, Download, _ => true, default));
        var second = await cache.ResolveAsync("http://x.test/b.png", Download, _ => true, default);
        Assert.Equal(second, cache.CurrentPath);
        // Resolving a new address replaces the current file and deletes the earlier one.
        Assert.False(File.Exists(first));
        // A validator returning false, or an ftp address, throws, and CurrentPath stays on the
        // last good file.
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.ResolveAsync("https://x.test/c.png", Download, _ => false, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.ResolveAsync("ftp://x.test/c.png", Download, _ => true, default));
        Assert.Equal(second, cache.CurrentPath);
    }
}

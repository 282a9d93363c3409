/*
 * UI tests run inside MainWindowHost, where window.Answer chooses the status code and body for
 * each HTTP request the app makes. The map, tile-cache and token tests check behaviour on
 * authorization failures, fetch failures and corrupt stored data. The card-panel test traces
 * placement and snapping in pixels. The last two tests save a Workspace to
 * StorageHelper.DataFolder before running the main window, then load it afterwards to check what
 * the window saved back.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using App.Security;
using Localization;
using Roip.Dispatch;
using Xunit;
using static App.Tests.MainWindowHost;
using static VoiceServer;

namespace App.Tests;

public class CardTests : IDisposable
{
    private readonly MainWindowHost window = new();

    public void Dispose() => window.Dispose();

    [Fact]
    public void MapCardAsksForAuthorizationThenListsDevicesByFilterAndKeepsThemWhenAFetchFails()
    {
        // Starts at 401 so the first refresh fails authorization. The answer body stays empty
        // until status becomes 200.
        int status = 401;
        string? bearer = null;
        window.Answer = request =>
        {
            bearer = request.Headers["Authorization"];
            return (status, Encoding.UTF8.GetBytes(status != 200 ? "" : """
                {"trackers_available": true, "devices": [
                 {"kind": "map", "uid": "m1", "name": "Desk", "latitude": 48.8, "longitude": 2.3, "position_at": "2025-01-01T12:00:00Z"},
                 {"kind": "tracker", "uid": "t2", "name": "Bravo"},
                 {"kind": "tracker", "uid": "t1", "name": "Alpha", "latitude": 48.9, "longitude": 2.4, "position_at": "2025-01-01T12:00:00Z"}]}
                """));
        };
        Run(() => new Form { ClientSize = new Size(800, 500) }, async form =>
        {
            using DispatchMapControl map = new("uid", "Trackers");
            form.Controls.Add(map);
            Button authorize = ButtonOf(map, StringTable.LoadString85()), refresh = ButtonOf(map, StringTable.LoadString83());
            ListView list = Descendants(map).OfType<ListView>().Single();
            string[] Listed() => list.Items.Cast<ListViewItem>().Select(item => ((DispatchMapDevice)item.Tag).Key.Uid).ToArray();

            map.StartRefresh();
            // The Authorization header is captured on the 401 request, so even a refused request
            // carries the stored token.
            await Until(() => authorize.Visible);
            // The token the map sends is the one its DPAPI store keeps.
            Assert.Equal("Bearer " + new ProtectedTokenStore(StorageHelper.DataFolder).ReadToken(), bearer);
            status = 200;
            refresh.PerformClick();
            await Until(() => list.Items.Count > 0);
            Assert.False(authorize.Visible);
            // The map was created with the filter "Trackers", so only the tracker devices are
            // listed. t1 comes before t2 although the answer lists t2 first.
            Assert.Equal(["t1", "t2"], Listed());
            Descendants(map).OfType<ComboBox>().Single().SelectedIndex = 1;
            // Index 1 of the filter box is "Fixed", which keeps only the map-kind device m1.
            Assert.Equal("Fixed", map.SelectedFilter);
            Assert.Equal(["m1"], Listed());
            list.Items[0].Selected = true;
            Assert.Contains(Descendants(map).OfType<Label>(), label => label.Text.Contains(StringTable.LoadString122() + "m1"));

            // A failing fetch must show a label starting with StringTable.LoadString115() while
            // keeping the devices already listed.
            status = 500;
            refresh.PerformClick();
            await Until(() => Descendants(map).OfType<Label>().Any(label => label.Text.StartsWith(StringTable.LoadString115())));
            Assert.Equal(["m1"], Listed());
        });
    }

    [Fact]
    public async Task TilesAreDownloadedOnceThenReadFromTheCache()
    {
        int requests = 0;
        using Bitmap blank = new(256, 256);
        using MemoryStream png = new();
        blank.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        window.Answer = request =>
        {
            // A main window of an earlier test may still ask for its channels.
            if (request.Url!.AbsolutePath.StartsWith("/tiles/")) requests++;
            return request.Url.AbsolutePath switch
            {
                "/tiles/3/1/2.png" => (200, png.ToArray()),
                "/tiles/3/1/3.png" => (200, [1, 2, 3]),
                _ => (404, []),
            };
        };
        string directory = Temp();
        using TileCache cache = new(directory);
        for (int i = 0; i < 2; i++)
            using (Bitmap? tile = await cache.LoadAsync(new TileKey(3, 1, 2), default))
                Assert.Equal(256, tile!.Width);
        // The second load of 3/1/2 must come from the disk copy, so the server sees one request.
        Assert.Equal(1, requests);
        Assert.True(File.Exists(Path.Combine(directory, "3", "1", "2.png")));
        // Neither a tile that is no image nor a missing one is kept.
        Assert.Null(await cache.LoadAsync(new TileKey(3, 1, 3), default));
        Assert.Null(await cache.LoadAsync(new TileKey(3, 1, 4), default));
        // Only the valid tile's file remains; the non-image bytes and the 404 leave nothing
        // behind.
        Assert.Equal(["2.png"], Directory.GetFiles(Path.Combine(directory, "3", "1")).Select(Path.GetFileName));
    }

    [Fact]
    public void TokenStoreKeepsItsKeyAndReplacesACorruptOne()
    {
        string directory = Temp();
        ProtectedTokenStore store = new(directory);
        string token = store.GetOrCreateToken();
        Assert.Equal(token, new ProtectedTokenStore(directory).GetOrCreateToken());
        // Overwriting the key file with three bytes corrupts it. The same store instance then
        // notices this, so it does not hold the old token in memory.
        File.WriteAllBytes(Path.Combine(directory, StringTable.LoadString130()), [1, 2, 3]);
        string replaced = store.GetOrCreateToken();
        Assert.True(DispatchMapClient.IsValidKey(replaced));
        // The replacement is a valid key, differs from the old one, and is what ReadToken now
        // returns.
        Assert.Equal((false, replaced), (replaced == token, store.ReadToken()));
        store.WriteToken(null);
        Assert.Null(store.ReadToken());
    }

    [Fact]
    public void CardPanelPlacesCardsInFreeSlotsSnapsDropsAndRefusesOverlaps()
    {
        Run(() => new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = new Size(600, 460) }, async form =>
        {
            SnapCardPanel panel = new() { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            List<Point> moved = [];
            Panel[] cards = new Panel[3];
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i] = new() { Size = new Size(200, 120), BackColor = Color.White };
                cards[i].Controls.Add(new Label { Dock = DockStyle.Top });
            }
            Control Handle(int i) => cards[i].Controls[0];
            panel.AddCard(cards[0], Handle(0));
            panel.AddCard(cards[1], Handle(1), null, null, moved.Add);
            // A saved place that overlaps another card gives way to the first free slot.
            panel.AddCard(cards[2], Handle(2), 30, 30);
            Point[] Places() => cards.Select(panel.GetCardPosition).ToArray();
            // The slots are 18 px from the edge and 14 px apart: 232 = 18 + 200 + 14 and 152 = 18
            // + 120 + 14.
            Assert.Equal([new(18, 18), new(232, 18), new(18, 152)], Places());
            // A rectangle at (100,100) overlaps card 0, which covers 18..218 by 18..138.
            Assert.False(panel.IsPlacementValid(cards[1], new Rectangle(new Point(100, 100), cards[1].Size)));

            // Dropped 8 px right of and 6 px below the edges it comes near, the card snaps to them.
            await Drag(Handle(1), new Point(10, 5), new Size(8, 140));
            Assert.Equal([new(18, 18), new(232, 152), new(18, 152)], Places());
            // Dropped onto another card, it goes back.
            await Drag(Handle(1), new Point(10, 5), new Size(-200, -120));
            Assert.Equal([new(18, 18), new(232, 152), new(18, 152)], Places());
            // The move callback fired only for the accepted drop, not for the refused one.
            Assert.Equal([new(232, 152)], moved);
            Assert.Equal(new Point(232, 152), cards[1].Location);
        });
    }

    [Fact]
    public void WebCardsAndSideBarComeBackFromTheWorkspaceAndFollowThePrompt()
    {
        window.Answer = _ => (404, []);
        new WorkspaceStore(StorageHelper.DataFolder).Save(new Workspace
        {
            ChannelSidebarCollapsed = true,
            WebCards = [new() { Url = "http://127.0.0.1:1/a", WorkspaceX = 50, WorkspaceY = 40, Width = 400, Height = 250 }, new() { Url = "ftp://127.0.0.1/" }],
        });
        Run(form =>
        {
            SnapCardPanel host = Descendants(form).OfType<SnapCardPanel>().Single();
            WebPreviewControl restored = Descendants(host).OfType<WebPreviewControl>().Single();
            Assert.Equal((new Point(50, 40), new Size(400, 250)), (host.GetCardPosition(restored), restored.Size));
            Panel sideBar = form.Controls.OfType<Panel>().Single(panel => panel.Dock == DockStyle.Left);
            // The collapsed sidebar is 42 px wide; the right-docked button expands it to 246.
            Assert.Equal(42, sideBar.Width);
            Descendants(sideBar).OfType<Button>().Single(button => button.Dock == DockStyle.Right).PerformClick();
            Assert.Equal(246, sideBar.Width);

            Assert.Equal([false, false, true], Prompt(ButtonOf(form, StringTable.LoadString46()), "ftp://127.0.0.1/", "http://me@127.0.0.1/", "http://127.0.0.1:1/b"));
            WebPreviewControl added = Descendants(host).OfType<WebPreviewControl>().Single(view => view != restored);
            Assert.Equal([true], Prompt(ButtonOf(restored, "\u2026"), "http://127.0.0.1:1/c"));
            restored.Size = new Size(480, 300);
            ButtonOf(added, "\u00D7").PerformClick();
            Assert.Equal([restored], Descendants(host).OfType<WebPreviewControl>());
            return Task.CompletedTask;
        });
        Workspace saved = new WorkspaceStore(StorageHelper.DataFolder).Load();
        Assert.False(saved.ChannelSidebarCollapsed);
        // The ftp card never became a WebPreviewControl, yet it is still saved. The closed /b card
        // is not saved.
        Assert.Equal(["http://127.0.0.1:1/c", "ftp://127.0.0.1/"], saved.WebCards.Select(card => card.Url));
        // The restored card keeps its place (50,40) and saves the new size 480×300.
        Assert.Equal((50, 40, 480, 300), (saved.WebCards[0].WorkspaceX, saved.WebCards[0].WorkspaceY, saved.WebCards[0].Width, saved.WebCards[0].Height));
    }

    [Fact]
    public void MapCardMovesToItsWindowAndBackToItsPlaceAndKeepsItsFilter()
    {
        window.Answer = _ => (401, []);
        new WorkspaceStore(StorageHelper.DataFolder).Save(new Workspace { MapFilter = "Fixed" });
        Run(async form =>
        {
            SnapCardPanel host = Descendants(form).OfType<SnapCardPanel>().Single();
            ButtonOf(form, StringTable.LoadString45()).PerformClick();
            DispatchMapControl map = Descendants(host).OfType<DispatchMapControl>().Single();
            Point place = host.GetCardPosition(map);
            ButtonOf(map, StringTable.LoadString90()).PerformClick();
            await Task.Delay(300);
            Assert.NotSame(form, map.FindForm());
            ButtonOf(map, StringTable.LoadString106()).PerformClick();
            await Task.Delay(300);
            // After leaving for its own window and coming back, the card has the same parent and
            // the same place as before.
            Assert.Equal((host, place), (map.Parent, host.GetCardPosition(map)));
            // Where the card shows, inside its one-pixel border, is where the card area put it.
            Assert.Equal(map.Location + new Size(1, 1), host.PointToClient(map.PointToScreen(Point.Empty)));

            ComboBox filter = Descendants(map).OfType<ComboBox>().Single();
            // The saved filter "Fixed" comes back as index 1.
            Assert.Equal(1, filter.SelectedIndex);
            filter.SelectedIndex = 2;
            ButtonOf(map, StringTable.LoadString93()).PerformClick();
            Assert.Empty(Descendants(host).OfType<DispatchMapControl>());
        });
        // Index 2 is "Trackers". The filter chosen before the card was closed is the one saved.
        Assert.Equal("Trackers", new WorkspaceStore(StorageHelper.DataFolder).Load().MapFilter);
    }
}

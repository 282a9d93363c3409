using System.Windows.Forms;
using Xunit;

namespace App.Tests;

public class MainWindowTests
{
    /// <summary>Opens the main window as Program does (needs an X display) and closes it again.</summary>
    [Fact]
    public void MainWindowShowsSideBarServerListAndPttButton()
    {
        // The window keeps its files in a fresh folder and asks the test's server for its channels.
        Ui.Workspace(new());
        bool[] shown = [];
        Ui.Run(() => new Security.MainForm(), form =>
        {
            Control sideBar = form.Controls.OfType<Panel>().Single(panel => panel.Dock == DockStyle.Left);
            shown =
            [
                sideBar.Visible,
                Ui.Find<ListBox>(sideBar).Single().Visible,
                Ui.Button(form, Localization.StringTable.LoadString38()).Visible,
            ];
            return Task.CompletedTask;
        });
        Assert.Equal([true, true, true], shown);
    }
}

using System.Windows.Forms;
using Xunit;

namespace App.Tests;

public class MainWindowTests
{
    /// <summary>Opens the main window as Program does (needs an X display) and closes it again.</summary>
    [Fact]
    public void MainWindowShowsSideBarServerListAndPttButton()
    {
        // The window keeps its files in the user's data folder and asks a provisioning server for
        // its channels: a fresh folder, and a port on this machine where nothing answers.
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("ROIP_PROVISIONING_URL", "http://127.0.0.1:9");
        bool[] shown = [];
        Exception? failure = null;
        Thread thread = new(() =>
        {
            try
            {
                WinFormsSetup.ApplyVisualDefaults();
                using Security.MainForm form = new();
                form.Shown += (_, _) =>
                {
                    Control sideBar = form.Controls.OfType<Panel>().Single(panel => panel.Dock == DockStyle.Left);
                    shown =
                    [
                        sideBar.Visible,
                        Descendants(sideBar).OfType<ListBox>().Single().Visible,
                        Descendants(form).OfType<Button>().Single(button => button.Text == Localization.StringTable.LoadString38()).Visible,
                    ];
                    form.Close();
                };
                Application.Run(form);
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(60)));
        Assert.Null(failure);
        Assert.Equal([true, true, true], shown);
    }

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
}

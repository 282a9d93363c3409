/*
 * Entry point for the Windows Forms app. An install-plan invocation goes to UpdateInstaller before
 * any instance check. Otherwise it prepares the data folder, holds a named mutex while the form
 * runs and logs any exception that escapes the message loop.
 */
using App.Text;

namespace App;

internal static class Program
{
    [System.STAThread]
    private static void Main(string[] args)
    {
        WinFormsSetup.ApplyVisualDefaults();
        if (args.Length == 2 && args[0] == StringTable.GetText2())
        {
            UpdateInstaller.ExecuteInstallPlan(args[1]);
            return;
        }

        if (UpdateInstaller.IsInstanceRunning())
        {
            System.Windows.Forms.MessageBox.Show(StringTable.GetText3(), StringTable.GetText4());
            return;
        }

        System.IO.Directory.CreateDirectory(StorageHelper.DataFolder);
        UpdateInstaller.CleanOldStagingDirectories();
        // The using declaration keeps the mutex owned until Main returns; createdNew is false when
        // another process already holds this name.
        using var mutex = new System.Threading.Mutex(initiallyOwned: true, StringTable.GetText5(), out var createdNew);
        if (!createdNew)
        {
            System.Windows.Forms.MessageBox.Show(StringTable.GetText6(), StringTable.GetText4());
            return;
        }
        try
        {
            System.Windows.Forms.Application.Run(new Security.MainForm());
        }
        catch (System.Exception ex)
        {
            StorageHelper.AppendLog(ex.ToString());
            System.Windows.Forms.MessageBox.Show(StringTable.GetText7() + ex.Message, StringTable.GetText4(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
}

/*
 * Runs the setup and its installed uninstaller against the current user's real registry and an
 * install folder under local application data. Each test starts from the constructor's wipe of
 * both keys and the folder, then checks the unpacked files and the written keys. The menu check is
 * shared with MainProgramTests through the internal MenuKey and AssertMenuCommandsRun. One test
 * rebuilds the setup with another payload to cover subfolders, and the others cover a failed
 * install, the dialog and removal.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Mono.Cecil;
using SolteVio;
using Xunit;

public class SetupTests
{
    internal const string MenuKey = @"Software\Classes\SystemFileAssociations\.pdf\shell\SolteVio";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolteVio";
    static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolteVio");

    // Every test starts from a machine where nothing is installed.
    public SetupTests()
    {
        // Passing false means a missing key raises no error, so an already clean machine passes
        // through.
        Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        // A plain file can sit at the folder's path if the failure test did not finish its
        // cleanup.
        if (File.Exists(InstallDir)) File.Delete(InstallDir);
    }

    static string Installed(string name) => Path.Combine(InstallDir, name);

    // The .pdf menu's four verbs run exe with the clicked file and their own switch.
    internal static void AssertMenuCommandsRun(string exe)
    {
        // Each entry is subkey|suffix. For 02_compress the expected command is the quoted exe, a
        // space, "%1" and then " --compress". For 01_open nothing follows "%1".
        foreach (string verb in new[] { "01_open|", "02_compress| --compress", "03_sanitize| --sanitize", "04_standards| --standards" })
        {
            string[] parts = verb.Split('|');
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(MenuKey + @"\shell\" + parts[0] + @"\command"))
            {
                Assert.Equal("\"" + exe + "\" \"%1\"" + parts[1], key.GetValue(""));
            }
        }
    }

    [Fact]
    public void SilentInstallUnpacksThePayloadAndWritesEveryIntegration()
    {
        Assert.Equal(0, SetupForm.Main(new[] { "/S" }));

        foreach (string file in new[] { "SolteVio.exe", "UninstallSolteVio.exe", "SolteVio.ico" })
        {
            Assert.True(File.Exists(Installed(file)), file);
        }
        AssertMenuCommandsRun(Installed("SolteVio.exe"));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal("SolteVio Pro", key.GetValue("DisplayName"));
            // The uninstaller path is quoted and has no arguments.
            Assert.Equal("\"" + Installed("UninstallSolteVio.exe") + "\"", key.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void SilentInstallUnpacksFolderEntriesAndFilesInSubfolders()
    {
        // A copy of the setup whose payload has subfolders, as the Windows build's runtimes/ gives.
        MemoryStream zip = new MemoryStream();
        // leaveOpen keeps zip usable, and disposing the archive first writes its central
        // directory, so the bytes form a complete zip.
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // This is a folder entry with no data, next to a file two levels deeper.
            archive.CreateEntry("runtimes/");
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("runtimes/win-x64/native/WebView2Loader.dll").Open())) writer.Write("loader");
        }
        MemoryStream copy = new MemoryStream();
        using (AssemblyDefinition setup = AssemblyDefinition.ReadAssembly(typeof(SetupForm).Assembly.Location))
        {
            // A new name and a payload.zip resource as the only resource give a copy that loads
            // beside the setup assembly already in this process.
            setup.Name.Name = "SolteVioSetupCopy";
            setup.MainModule.Resources.Clear();
            setup.MainModule.Resources.Add(new EmbeddedResource("payload.zip", Mono.Cecil.ManifestResourceAttributes.Public, zip.ToArray()));
            setup.Write(copy);
        }

        // The entry point takes a string[], so that array is wrapped once more as the single
        // Invoke argument.
        Assert.Equal(0, Assembly.Load(copy.ToArray()).EntryPoint.Invoke(null, new object[] { new[] { "/S" } }));
        Assert.Equal("loader", File.ReadAllText(Installed("runtimes/win-x64/native/WebView2Loader.dll")));
    }

    [Fact]
    public void SilentInstallExitsWithOneWhenItFails()
    {
        // A file at the folder's path makes the install fail, and the test expects exit code 1 for
        // /silent.
        File.WriteAllText(InstallDir, "a file where the install folder goes");
        try
        {
            Assert.Equal(1, SetupForm.Main(new[] { "/silent" }));
        }
        finally
        {
            // The main program's tests make their WebView2 folder under the install folder.
            File.Delete(InstallDir);
        }
    }

    [Fact]
    public void InstallDialogInstallsWithTheChosenOptionsAndCloses()
    {
        SetupForm form = new SetupForm();
        form.Show();
        CheckBox[] options = form.Controls.OfType<CheckBox>().ToArray();
        // Clearing the Explorer option must leave MenuKey absent, and Launch is cleared as well.
        options.First(c => c.Text.StartsWith("Register Windows Explorer")).Checked = false;
        options.First(c => c.Text.StartsWith("Launch")).Checked = false;

        form.Controls.OfType<Button>().First(b => b.Text == "Install SolteVio Pro").PerformClick();

        Assert.True(File.Exists(Installed("SolteVio.exe")));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(MenuKey));
        // The form is disposed after the click, so installing also closed it.
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void InstalledUninstallerRemovesTheKeysAndKeepsTheFolder()
    {
        Assert.Equal(0, SetupForm.Main(new[] { "/S" }));

        MethodInfo main = Assembly.LoadFrom(Installed("UninstallSolteVio.exe")).EntryPoint;
        // With /S the uninstaller asks nothing, so the call returns without showing a message box.
        Assert.Equal(0, main.Invoke(null, new object[] { new[] { "/S" } }));

        Assert.Null(Registry.CurrentUser.OpenSubKey(MenuKey));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        Assert.True(File.Exists(Installed("SolteVio.exe")));
    }
}

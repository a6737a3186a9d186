/*
 * Drives MainCreatorForm from end to end. ShowWorkspace writes a temporary HTML page, points
 * SOLTEVIO_URL at it, shows the form and pumps events until the view has text. The theories then
 * read that text to see whether a script was handed over and which settings it carried. The last
 * test runs Main with the shell switches against the current user's registry. Parallel runs are
 * turned off because the tests share that environment variable and those registry keys.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using SolteVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainProgramTests
{
    // Shows the form with SOLTEVIO_URL at a temporary page and pumps events until the stand-in has
    // shown that page; the script, if any, is handed over in the same turn.
    static string ShowWorkspace(string filePath, string verb)
    {
        string page = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
        File.WriteAllText(page, "<html><body><p>Workspace stand-in</p></body></html>");
        Environment.SetEnvironmentVariable("SOLTEVIO_URL", new Uri(page).AbsoluteUri);
        using (MainCreatorForm form = new MainCreatorForm(filePath, verb))
        {
            form.Show();
            // The form's first control is taken as the view, and its Text holds the page text plus
            // any scripts appended after it.
            Control view = form.Controls[0];
            DateTime end = DateTime.Now.AddSeconds(20);
            // The loop stops at the first non-empty text or after 20 seconds, and DoEvents lets
            // the awaited download finish on this thread.
            while (DateTime.Now < end && view.Text == "")
            {
                Application.DoEvents();
            }
            return view.Text;
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("/no/such/file.pdf")]
    public void OpensTheWorkspacePageWithoutScriptWhenThereIsNoFile(string filePath)
    {
        string shown = ShowWorkspace(filePath, "");
        // Tags are stripped and the text is trimmed, so the shown text begins with the paragraph's
        // words.
        Assert.StartsWith("Workspace stand-in", shown);
        Assert.DoesNotContain("[script]", shown);
    }

    [Theory]
    [InlineData("", "View", "", "", "false")]
    [InlineData("--compress", "Convert", "", "compress", "false")]
    [InlineData("--sanitize", "Protect", "redaction", "", "false")]
    [InlineData("--standards", "Standards", "standards", "", "false")]
    [InlineData("--print", "View", "", "", "true")]
    public void HandsThePdfToThePageWithTheVerbsSettings(string verb, string category, string modal, string tool, string forcePrint)
    {
        // The apostrophe tests escaping: the script must carry the name as 'it\'s sample.pdf'.
        string pdf = Path.Combine(Path.GetTempPath(), "it's sample.pdf");
        byte[] bytes = { 0x25, 0x50, 0x44, 0x46, 0x2D, 0xFF, 0x00, 0x0A };
        File.WriteAllBytes(pdf, bytes);

        string shown = ShowWorkspace(pdf, verb);

        Assert.Contains("selsalix-desktop-open-pdf", shown);
        Assert.Contains("name: 'it\\'s sample.pdf', base64: '" + Convert.ToBase64String(bytes) + "', "
            + "initialCategory: '" + category + "', openModal: '" + modal + "', toolboxTool: '" + tool + "', forcePrintSpool: " + forcePrint + " ", shown);
    }

    [Fact]
    public void RegistersThenRemovesTheShellIntegration()
    {
        string exe = typeof(MainCreatorForm).Assembly.Location;

        Assert.Equal(0, MainCreatorForm.Main(new[] { "--register-shell" }));
        SetupTests.AssertMenuCommandsRun(exe);

        Assert.Equal(0, MainCreatorForm.Main(new[] { "--unregister-shell" }));
        Assert.Null(Registry.CurrentUser.OpenSubKey(SetupTests.MenuKey));
    }
}

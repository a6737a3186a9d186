using System;
using System.Windows.Forms;

namespace SolteVio
{
    /// <summary>
    /// The target of the uninstall entry's UninstallString, and of QuietUninstallString with /S.
    /// </summary>
    public static class Uninstaller
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // /S removes silently; otherwise the user is asked once first. UnregisterAll leaves the
            // install folder in place.
            bool isSilent = Array.Exists(args, arg => arg.Equals("/S", StringComparison.OrdinalIgnoreCase));
            if (!isSilent && MessageBox.Show("Remove " + ShellIntegration.AppName + " from the Explorer menu, Send To and Start menu?",
                    "Selsalix Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return 1;
            }
            ShellIntegration.UnregisterAll();
            return 0;
        }
    }
}

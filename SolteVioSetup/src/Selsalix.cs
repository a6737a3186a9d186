/*
 * A per-user installer for a Windows Forms app: it unpacks a zip embedded as a manifest resource
 * into a folder under local application data, then registers Explorer menu verbs, shortcuts and an
 * uninstall entry under the current user. `Main` chooses between a silent path and the dialog. The
 * silent path calls `PerformInstall` with every option on. The dialog calls the same method from
 * its Install button, using the checkbox states. `PerformInstall` extracts the files before
 * calling `ShellIntegration`, so the registered paths point at the extracted executable and icon.
 * `UnregisterAll` deletes the same registry keys and shortcut files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace SolteVio
{
    /// <summary>
    /// Dark, fixed-size setup dialog with four checkboxes, read only when Install is clicked.
    /// Controls are positioned by absolute pixel coordinates inside a 560x410 client area.
    /// </summary>
    public class SetupForm : Form
    {
        /// <summary>
        /// Its HRESULT return is ignored. Only a thrown exception, such as a missing entry point on
        /// older Windows, is caught by the caller.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Called before any window exists, so layout coordinates are not scaled by the system.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private CheckBox chkExplorer;
        private CheckBox chkSendTo;
        private CheckBox chkDesktop;
        private CheckBox chkLaunch;
        private Button btnInstall;
        private Label lblStatus;

        /// <summary>
        /// Builds the whole UI in code. The header panel docks to the top at 88 pixels, so every
        /// other control starts at y=104 or lower to stay clear of it.
        /// </summary>
        public SetupForm()
        {
            this.Text = "SolteVio Pro v1.0.0 — Setup";
            this.ClientSize = new Size(560, 410);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(11, 11, 14);
            this.ForeColor = Color.FromArgb(244, 244, 246);
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // Reading `this.Handle` forces the window handle to be created here. The darkMode
            // value 1 is passed by reference with size 4, an int, for attribute 20. Any failure
            // leaves the default title bar.
            try
            {
                int darkMode = 1;
                DwmSetWindowAttribute(this.Handle, 20, ref darkMode, 4);
            }
            catch { }

            Panel header = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.FromArgb(20, 20, 24) };
            Label lblWin11 = new Label
            {
                Text = "SELSALIX DESKTOP SUITE • WINDOWS 10/11 (x64)",
                ForeColor = Color.FromArgb(0xFF, 0x68, 0x00),
                Font = new Font("Segoe UI", 8.2f, FontStyle.Bold),
                Location = new Point(26, 18),
                AutoSize = true
            };
            Label lblTitle = new Label
            {
                Text = "SolteVio Pro 1.0.0",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                Location = new Point(24, 38),
                AutoSize = true
            };
            header.Controls.Add(lblWin11);
            header.Controls.Add(lblTitle);
            this.Controls.Add(header);

            Label lblDesc = new Label
            {
                Text = "Enterprise Foxit/Nitro Ribbon PDF Editor, Destructive Redaction, ISO 14289-1 PDF/UA Inspector, Side-by-Side Diff & Bilingual AR+EN OCR.",
                ForeColor = Color.FromArgb(175, 175, 185),
                Location = new Point(26, 104),
                Size = new Size(508, 42)
            };
            this.Controls.Add(lblDesc);

            // Rows are 36 pixels apart (158, 194, 230, 266), and all four start checked.
            chkExplorer = MakeCheck("Register Windows Explorer Right-Click PDF Menu (Edit, Compress, Sanitize, ISO Audit)", 158, true);
            chkSendTo = MakeCheck("Install 'Print to Selsalix PDF' in Windows SendTo Spooler", 194, true);
            chkDesktop = MakeCheck("Create Desktop & Start Menu Shortcuts", 230, true);
            chkLaunch = MakeCheck("Launch SolteVio Pro immediately after setup", 266, true);

            this.Controls.Add(chkExplorer);
            this.Controls.Add(chkSendTo);
            this.Controls.Add(chkDesktop);
            this.Controls.Add(chkLaunch);

            // Shows the target folder before installing, then doubles as the progress and result
            // line in `OnInstallClick`.
            lblStatus = new Label
            {
                Text = "Destination: " + ShellIntegration.GetInstallDir(),
                ForeColor = Color.FromArgb(130, 130, 142),
                Font = new Font("Consolas", 8.5f),
                Location = new Point(26, 312),
                Size = new Size(508, 22)
            };
            this.Controls.Add(lblStatus);

            btnInstall = new Button
            {
                Text = "Install SolteVio Pro",
                BackColor = Color.FromArgb(0xFF, 0x68, 0x00),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold),
                Location = new Point(26, 346),
                Size = new Size(370, 44),
                Cursor = Cursors.Hand
            };
            btnInstall.FlatAppearance.BorderSize = 0;
            btnInstall.Click += OnInstallClick;
            this.Controls.Add(btnInstall);

            Button btnCancel = new Button
            {
                Text = "Cancel",
                BackColor = Color.FromArgb(28, 28, 35),
                ForeColor = Color.FromArgb(210, 210, 220),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(408, 346),
                Size = new Size(126, 44),
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(52, 52, 62);
            // Cancel only closes the form, so `Main` still returns 0 for this path.
            btnCancel.Click += (s, e) => Close();
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// All checkboxes share x=28, a 510x26 size and the light text colour. Only the text,
        /// vertical position and initial state vary.
        /// </summary>
        private CheckBox MakeCheck(string text, int y, bool isChecked)
        {
            return new CheckBox
            {
                Text = text,
                Checked = isChecked,
                ForeColor = Color.FromArgb(235, 235, 242),
                Location = new Point(28, y),
                Size = new Size(510, 26)
            };
        }

        /// <summary>
        /// Runs the install synchronously on the UI thread. The button is disabled first, so a
        /// second click can't start a parallel install.
        /// </summary>
        private void OnInstallClick(object sender, EventArgs e)
        {
            btnInstall.Enabled = false;
            lblStatus.ForeColor = Color.FromArgb(255, 160, 80);
            lblStatus.Text = "Extracting binaries & registering Windows Shell verbs...";
            // Pumps pending messages so the new status text paints before `PerformInstall` blocks
            // the thread.
            Application.DoEvents();

            try
            {
                // The launch checkbox is not passed on. It only decides whether to start the
                // returned executable afterwards.
                string exePath = PerformInstall(chkExplorer.Checked, chkSendTo.Checked, chkDesktop.Checked);
                lblStatus.ForeColor = Color.FromArgb(52, 211, 153);
                lblStatus.Text = "Installation complete!";

                // Launch is skipped if the payload did not contain the expected executable.
                // `Process.Start` exceptions also fall into the catch below, after the files were
                // already installed.
                if (chkLaunch.Checked && File.Exists(exePath))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(exePath) { UseShellExecute = true };
                    Process.Start(psi);
                }
                Close();
            }
            catch (Exception ex)
            {
                // Re-enabling lets the user retry. Files already extracted stay in place and are
                // overwritten on the next attempt.
                btnInstall.Enabled = true;
                MessageBox.Show("Installation error: " + ex.Message, "Selsalix Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Extraction, then shell registration, then the uninstall entry, in that order. Any
        /// exception propagates to the caller: the dialog shows it, and silent mode turns it into
        /// exit code 1.
        /// </summary>
        public static string PerformInstall(bool explorerMenu, bool sendTo, bool desktopShortcut)
        {
            string installDir = ShellIntegration.GetInstallDir();
            Directory.CreateDirectory(installDir);

            // The resource name must match exactly. `GetManifestResourceStream` returns null
            // rather than throwing when it is absent, hence the explicit check.
            using (Stream zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (zipStream == null) throw new InvalidOperationException("Embedded payload.zip missing.");

                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // `entry.FullName` uses the archive's relative path. For example,
                        // "lang/ar.dat" becomes "<installDir>\lang\ar.dat", and its parent folder
                        // is created first.
                        string destPath = Path.Combine(installDir, entry.FullName);
                        // Entries in subfolders need their folder first; a folder entry has no file.
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        // Directory entries such as "lang/" have an empty `Name`. Their folder was
                        // created above, and there is no content to copy.
                        if (entry.Name.Length == 0) continue;
                        // `FileMode.Create` truncates existing files, so reinstalling over a
                        // previous copy replaces each file.
                        using (Stream entryStream = entry.Open())
                        using (FileStream fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            entryStream.CopyTo(fileStream);
                        }
                    }
                }
            }

            // These names are assumed to sit at the archive root. They are registered whether or
            // not the archive actually contained them.
            string mainExe = Path.Combine(installDir, "SolteVio.exe");
            string uninstallExe = Path.Combine(installDir, "UninstallSolteVio.exe");
            string ico = Path.Combine(installDir, "SolteVio.ico");

            // The Start Menu shortcut is created on every call. Only the desktop shortcut depends
            // on `desktopShortcut`.
            ShellIntegration.RegisterContextMenusAndSendTo(mainExe, ico, explorerMenu, sendTo, desktopShortcut);
            ShellIntegration.RegisterUninstaller(installDir, mainExe, uninstallExe, ico);

            return mainExe;
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment. The COM shortcut object used by
        /// `CreateShortcut` also runs on this thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try { SetProcessDPIAware(); } catch { }

            bool isSilent = false;
            // Any one of the four switches, compared case-insensitively, turns on silent mode.
            // Every other argument is ignored.
            foreach (string arg in args)
            {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--silent", StringComparison.OrdinalIgnoreCase))
                {
                    isSilent = true;
                }
            }

            if (isSilent)
            {
                try
                {
                    // Silent mode enables all options and never launches the app. Callers see only
                    // the exit code: 0 for success, 1 for any exception.
                    PerformInstall(true, true, true);
                    return 0;
                }
                catch
                {
                    return 1;
                }
            }
            else
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Load embedded ICO from payload.zip for native window icon
                SetupForm form = new SetupForm();
                try
                {
                    // The icon is copied to a fixed temp file name, because `Icon` is constructed
                    // from a path here. Each run overwrites the file.
                    string tempIco = Path.Combine(Path.GetTempPath(), "selsalix_pdf_setup.ico");
                    using (Stream zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                    using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                    {
                        // Looked up at the archive root only. If the resource is missing, the
                        // `ZipArchive` constructor throws on the null stream, the empty catch
                        // absorbs it and the form keeps its default icon.
                        ZipArchiveEntry icoEntry = archive.GetEntry("SolteVio.ico");
                        if (icoEntry != null)
                        {
                            using (Stream s = icoEntry.Open())
                            using (FileStream fs = File.Create(tempIco))
                            {
                                s.CopyTo(fs);
                            }
                            form.Icon = new Icon(tempIco);
                        }
                    }
                }
                catch { }

                // Blocks until the dialog closes, whether by Cancel, by a successful install or by
                // the title bar.
                Application.Run(form);
                return 0;
            }
        }
    }

    /// <summary>
    /// Writes only under `HKEY_CURRENT_USER` and per-user folders, so none of the registration
    /// needs elevation.
    /// </summary>
    public static class ShellIntegration
    {
        public const string AppId = "SolteVio";
        public const string AppName = "SolteVio Pro";
        public const string AppVersion = "1.0.0";
        public const string Publisher = "Selsalix";
        public const string AppUrl = "https://vendor.example/pdf-creator";

        /// <summary>
        /// For example, this gives "%LOCALAPPDATA%\SolteVio", which is shared by the dialog's
        /// destination label and `PerformInstall`.
        /// </summary>
        public static string GetInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppId);
        }

        public static void RegisterContextMenusAndSendTo(string exePath, string icoPath, bool registerExplorerMenu, bool registerSendTo, bool createDesktopShortcut)
        {
            if (registerExplorerMenu)
            {
                // SystemFileAssociations submenu
                string baseKey = @"Software\Classes\SystemFileAssociations\.pdf\shell\SolteVio";
                // An empty `SubCommands` value with `MUIVerb` makes Explorer show a cascading
                // menu. Its children are read from the nested `shell` subkey that `AddVerb` fills.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(baseKey))
                {
                    key.SetValue("MUIVerb", AppName);
                    key.SetValue("Icon", "\"" + icoPath + "\"");
                    key.SetValue("SubCommands", "");
                }

                // The numeric prefixes set the submenu order, because Explorer sorts the child
                // keys by name. "&&" shows a literal ampersand instead of an access-key marker.
                // Explorer replaces `%1` with the right-clicked file's path, and the quotes keep
                // paths with spaces intact.
                AddVerb(baseKey + @"\shell\01_open",     "Open && Edit PDF in Selsalix",           icoPath, "\"" + exePath + "\" \"%1\"");
                AddVerb(baseKey + @"\shell\02_compress", "Compress PDF (Selsalix)",                icoPath, "\"" + exePath + "\" \"%1\" --compress");
                AddVerb(baseKey + @"\shell\03_sanitize", "True Redact && Strip Metadata",         icoPath, "\"" + exePath + "\" \"%1\" --sanitize");
                AddVerb(baseKey + @"\shell\04_standards","Audit ISO 14289-1 PDF/UA && PDF/X",     icoPath, "\"" + exePath + "\" \"%1\" --standards");
            }

            if (registerSendTo)
            {
                // The "--print" argument is fixed in the shortcut. Files dropped through Send To
                // are appended after it by the shell.
                string sendToDir = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
                string customShortcut = Path.Combine(sendToDir, "Print to Selsalix PDF.lnk");
                CreateShortcut(customShortcut, exePath, "--print", icoPath, "Convert any image, text, or document to PDF with SolteVio Pro");
            }

            // Start Menu shortcut
            string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", Publisher);
            // Creates the publisher folder under Programs, because the shortcut cannot be saved
            // into a folder that does not exist.
            Directory.CreateDirectory(startMenuDir);
            CreateShortcut(Path.Combine(startMenuDir, "SolteVio Pro.lnk"), exePath, "", icoPath, "SolteVio Pro — Enterprise PDF Editor, Redactor & ISO Auditor");

            // Desktop shortcut
            if (createDesktopShortcut)
            {
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                CreateShortcut(Path.Combine(desktopDir, "SolteVio Pro.lnk"), exePath, "", icoPath, AppName);
            }
        }

        /// <summary>
        /// Each verb needs two keys: the display key holds the title and icon, and its `command`
        /// child holds the command line as its default, unnamed value.
        /// </summary>
        private static void AddVerb(string subKeyPath, string title, string icoPath, string command)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKeyPath))
            {
                key.SetValue("MUIVerb", title);
                key.SetValue("Icon", "\"" + icoPath + "\"");
            }
            using (RegistryKey cmdKey = Registry.CurrentUser.CreateSubKey(subKeyPath + @"\command"))
            {
                cmdKey.SetValue("", command);
            }
        }

        /// <summary>
        /// Writing under the current user's Uninstall key lists the app in the installed-programs
        /// list for this user only.
        /// </summary>
        public static void RegisterUninstaller(string installDir, string exePath, string uninstallExePath, string icoPath)
        {
            string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolteVio";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstallKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", AppVersion);
                key.SetValue("Publisher", Publisher);
                key.SetValue("DisplayIcon", "\"" + icoPath + "\"");
                key.SetValue("InstallLocation", installDir);
                key.SetValue("UninstallString", "\"" + uninstallExePath + "\"");
                // The same executable with "/S" is offered to tools that uninstall without UI.
                key.SetValue("QuietUninstallString", "\"" + uninstallExePath + "\" /S");
                key.SetValue("URLInfoAbout", AppUrl);
                // Setting these DWORDs to 1 hides the Modify and Repair options for this entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", 2840, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Each step is independent and ignores failures, so a partial earlier install can still be
        /// cleaned up. The install folder itself and the publisher Start Menu folder are left in
        /// place.
        /// </summary>
        public static void UnregisterAll()
        {
            // Passing false makes a missing key a no-op instead of an exception.
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\.pdf\shell\SolteVio", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolteVio", false); } catch { }

            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "Print to Selsalix PDF.lnk"));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SolteVio Pro.lnk"));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", Publisher, "SolteVio Pro.lnk"));
        }

        /// <summary>
        /// A missing file is checked first, and locked or access-denied deletions are swallowed.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Uses the Windows Script Host shell object through late binding, so no interop assembly
        /// is referenced. When the ProgID is not registered it returns silently. Every other
        /// failure is also swallowed, so a shortcut never aborts the install.
        /// </summary>
        public static void CreateShortcut(string shortcutPath, string targetPath, string arguments, string iconLocation, string description)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetPath;
                // Empty arguments or icon values are left unset, so the shortcut keeps the default
                // icon taken from the target.
                if (!string.IsNullOrEmpty(arguments)) shortcut.Arguments = arguments;
                // The shortcut starts the app in its own install folder, not in the folder it was
                // launched from.
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(iconLocation)) shortcut.IconLocation = iconLocation;
                shortcut.Description = description;
                shortcut.Save();
            }
            catch { }
        }
    }
}

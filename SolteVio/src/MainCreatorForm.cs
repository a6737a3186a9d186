/*
 * Hosts a web-based PDF workspace inside a WinForms window and hooks the executable into the
 * Explorer shell. Main scans the command line: a register or unregister switch runs
 * ShellIntegration and exits before any window exists; otherwise it collects a verb and a file
 * path and starts the form. On Load, the form initializes WebView2 and navigates to a URL chosen
 * from an environment variable, a local probe or a public address. After the first successful
 * navigation, it pushes the file to the page as a base64 custom event whose fields depend on the
 * verb. ShellIntegration writes per-user registry verbs and shortcuts that relaunch the executable
 * with those same verbs.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SolteVio
{
    /// <summary>
    /// The window owns one WebView2 control filling its client area; the constructor sets the
    /// pending file and verb once, and the navigation handler reads them.
    /// </summary>
    public class MainCreatorForm : Form
    {
        private WebView2 webView;
        /// <summary>
        /// Full path from Main, or null when no existing file was named; when null, nothing is sent
        /// to the page.
        /// </summary>
        private string pendingFilePath;
        /// <summary>
        /// Lower-cased double-dash switch, or empty; only the four verbs tested in
        /// OnNavigationCompleted change the event, and any other value behaves like empty.
        /// </summary>
        private string pendingVerb;
        /// <summary>
        /// Set before the file is read, so the file is sent at most once even though
        /// NavigationCompleted fires for every later navigation or reload.
        /// </summary>
        private bool initialFileDispatched;
 
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
 
        /// <summary>
        /// Called at the start of Main, before any window is created.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
 
        public MainCreatorForm(string filePath, string verb)
        {
            pendingFilePath = filePath;
            pendingVerb = verb;
 
            // For C:\docs\a.pdf the caption is "a.pdf — " followed by the app name; without a file
            // only the app name shows.
            Text = String.IsNullOrEmpty(filePath)
                ? "SolteVio Pro"
                : Path.GetFileName(filePath) + " — SolteVio Pro";
            Width = 1440;
            Height = 900;
            MinimumSize = new System.Drawing.Size(980, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // Matches the WebView2 DefaultBackgroundColor set below, so the form and the control
            // show the same dark color before the page paints.
            BackColor = System.Drawing.Color.FromArgb(11, 11, 14);
 
            string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolteVio.ico");
            // The icon is optional; a missing file leaves the default form icon.
            if (File.Exists(icoPath))
            {
                Icon = new System.Drawing.Icon(icoPath);
            }
 
            // Immersive dark title bar (Win11); no-op on older Windows.
            try { int dark = 1; DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { }
 
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 11, 14);
            Controls.Add(webView);
 
            // Runs once the form loads, after its handle exists; nothing awaits this async
            // handler, so the catch below is the only place its exceptions are handled.
            Load += async delegate
            {
                try
                {
                    // The WebView2 profile lives under %LOCALAPPDATA%\SolteVio, the same root
                    // GetInstallDir returns. The folder is created before the environment is
                    // created.
                    string userData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SolteVio", "WebView2Data");
                    Directory.CreateDirectory(userData);
                    // Default browser folder and options, custom user data folder; CoreWebView2
                    // stays null until EnsureCoreWebView2Async completes, so settings and the
                    // handler are attached only after that await.
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                    await webView.EnsureCoreWebView2Async(env);
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                    webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
                    // Attached before Navigate so the first NavigationCompleted is not missed.
                    webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                    string url = ResolveWorkspaceUrl();
                    webView.CoreWebView2.Navigate(url);
                }
                catch (Exception ex)
                {
                    // Every exception in the block lands here; ex.Message carries the actual
                    // cause.
                    MessageBox.Show("Microsoft Edge WebView2 Runtime is required to display the workspace.\n\nDetails: " + ex.Message,
                        "SolteVio Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
        }
 
        /// <summary>
        /// Tries a TCP connect to loopback port 3006, waiting at most 220 ms, so startup blocks
        /// about that long when nothing listens. It returns true only when the wait ends in time
        /// and the socket reports connected; timeouts, refusals and exceptions all give false.
        /// </summary>
        private static bool IsLocalDevRunning()
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    IAsyncResult ar = tcp.BeginConnect("127.0.0.1", 3006, null, null);
                    // WaitOne returns false on timeout; disposing the client at the end of the
                    // using block abandons the pending connect.
                    bool ok = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(220));
                    if (ok && tcp.Connected)
                    {
                        tcp.EndConnect(ar);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
 
        /// <summary>
        /// With the variable unset, a listener on local port 3006 selects the local workspace path;
        /// otherwise the public workspace address is used.
        /// </summary>
        private static string ResolveWorkspaceUrl()
        {
            // A non-empty SOLTEVIO_URL overrides both the local probe and the public URL. An empty
            // value counts as unset.
            string env = Environment.GetEnvironmentVariable("SOLTEVIO_URL");
            if (!String.IsNullOrEmpty(env)) return env;
            return IsLocalDevRunning() ? "http://localhost:3006/pdf-creator" : "https://selsalix.example/pdf-creator";
        }
 
        /// <summary>
        /// Prepares text for a single-quoted JavaScript literal. Backslashes are doubled first so
        /// the ones added before quotes are not doubled again, and line breaks are dropped.
        /// Example: O'Neil\x.pdf becomes O\'Neil\\x.pdf. Null or empty gives an empty string.
        /// </summary>
        private static string EscapeJsString(string s)
        {
            if (String.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");
        }
 
        /// <summary>
        /// Proceeds only on the first successful navigation that has a pending, still existing
        /// file. It reads the whole file, base64-encodes it, and runs a script that raises a custom
        /// window event carrying the name, the data and UI hints derived from the verb.
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs navArgs)
        {
            if (!navArgs.IsSuccess || initialFileDispatched || String.IsNullOrEmpty(pendingFilePath)) return;
            // If the file vanished between launch and page load, the handler returns before
            // setting the flag, so a later navigation can try again.
            if (!File.Exists(pendingFilePath)) return;
            initialFileDispatched = true;
 
            try
            {
                byte[] bytes = File.ReadAllBytes(pendingFilePath);
                // The base64 alphabet contains no quotes or backslashes, so the data can sit
                // inside a JavaScript string literal without escaping.
                string base64 = Convert.ToBase64String(bytes);
                string safeName = EscapeJsString(Path.GetFileName(pendingFilePath));
 
                // Defaults for a plain open: View category, no modal, no toolbox tool, no print
                // spool.
                string openModal = "";
                string initialCategory = "View";
                string toolboxTool = "";
                string forcePrintSpool = "false";
 
                // Exact comparisons; they match because Main lower-cases every verb.
                if (pendingVerb == "--sanitize") {
                    initialCategory = "Protect";
                    openModal = "redaction";
                } else if (pendingVerb == "--standards") {
                    initialCategory = "Standards";
                    openModal = "standards";
                } else if (pendingVerb == "--compress") {
                    initialCategory = "Convert";
                    toolboxTool = "compress";
                } else if (pendingVerb == "--print") {
                    // Inserted unquoted into the script as a JavaScript boolean, unlike the other
                    // fields.
                    forcePrintSpool = "true";
                }
 
                // The event fires 350 ms after the script runs, so listeners the page adds shortly
                // after load still receive it. Example for --compress on a.pdf: name 'a.pdf',
                // initialCategory 'Convert', openModal '', toolboxTool 'compress', forcePrintSpool
                // false.
                string dispatch = "setTimeout(function(){ "
                    + "window.dispatchEvent(new CustomEvent('selsalix-desktop-open-pdf', { detail: { "
                    + "name: '" + safeName + "', base64: '" + base64 + "', "
                    + "initialCategory: '" + initialCategory + "', openModal: '" + openModal + "', toolboxTool: '" + toolboxTool + "', forcePrintSpool: " + forcePrintSpool + " "
                    + "} })); }, 350);";
                // The script only schedules the timer, so errors thrown later by page listeners do
                // not reach this catch.
                await webView.CoreWebView2.ExecuteScriptAsync(dispatch);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The file could not be opened in the workspace.\n\nDetails: " + ex.Message,
                    "SolteVio Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
 
        [STAThread]
        public static int Main(string[] args)
        {
            // If setting DPI awareness fails, startup continues.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
 
            string filePath = null;
            string verb = "";
            // Scanned in order. A shell switch acts at once and returns 0 without a window. Any
            // other double-dash argument replaces the verb, so the last one wins. The first
            // argument naming an existing file becomes the file. Example: a.pdf --compress b.pdf
            // gives file a.pdf and verb --compress.
            foreach (string arg in args)
            {
                if (arg.Equals("--register-shell", StringComparison.OrdinalIgnoreCase))
                {
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    string icoPath = Path.Combine(Path.GetDirectoryName(exePath), "SolteVio.ico");
                    // Registers the Explorer menu and the SendTo shortcut but no desktop shortcut;
                    // the icon is expected beside the executable.
                    ShellIntegration.RegisterContextMenusAndSendTo(exePath, icoPath, true, true, false);
                    return 0;
                }
                else if (arg.Equals("--unregister-shell", StringComparison.OrdinalIgnoreCase))
                {
                    ShellIntegration.UnregisterAll();
                    return 0;
                }
                else if (arg.StartsWith("--"))
                {
                    verb = arg.ToLowerInvariant();
                }
                else if (filePath == null && File.Exists(arg))
                {
                    // Relative paths are resolved against the current directory at launch.
                    filePath = Path.GetFullPath(arg);
                }
            }
 
            Application.Run(new MainCreatorForm(filePath, verb));
            return 0;
        }
    }
 
    // =====================================================================
    //  Shell integration (HKCU, no admin): .pdf context menu
    //  (Open & Edit / Compress / True Redact / ISO Audit) + SendTo Print to Selsalix.
    // =====================================================================
    public static class ShellIntegration
    {
        /// <summary>
        /// Shortcut names built from AppName and Publisher must match the literal paths that
        /// UnregisterAll deletes.
        /// </summary>
        public const string AppId = "SolteVio";
        public const string AppName = "SolteVio Pro";
        public const string AppVersion = "1.0.0";
        public const string Publisher = "Selsalix";
        public const string AppUrl = "https://selsalix.example/pdf-creator";
 
        /// <summary>
        /// Per-user folder under local application data named by AppId, writable without admin
        /// rights.
        /// </summary>
        public static string GetInstallDir()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppId
            );
        }
 
        /// <summary>
        /// Writes only under HKEY_CURRENT_USER and the user's own folders. The flags select the
        /// Explorer menu, the SendTo shortcut and the desktop shortcut; the Start Menu shortcut is
        /// created in every case. Existing keys are opened and overwritten, so a second run
        /// rewrites the same values.
        /// </summary>
        public static void RegisterContextMenusAndSendTo(string exePath, string icoPath, bool registerExplorerMenu, bool registerSendTo, bool createDesktopShortcut)
        {
            if (registerExplorerMenu)
            {
                // Under SystemFileAssociations\.pdf the entry appears for every .pdf, whichever
                // program owns the extension.
                string verbKey = @"Software\Classes\SystemFileAssociations\.pdf\shell\SolteVio";
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(verbKey))
                {
                    key.SetValue("MUIVerb", AppName);
                    key.SetValue("Icon", "\"" + icoPath + "\"");
                    // An empty SubCommands value makes Explorer show this key as a cascading menu
                    // built from the child keys under its own shell subkey.
                    key.SetValue("SubCommands", "");
                }
 
                // Explorer lists the subkeys in name order, so the numeric prefixes fix the menu
                // order; a doubled ampersand shows as one in the menu text. %1 becomes the clicked
                // file's path, and the trailing switch is what Main reads as the verb.
                AddVerb(verbKey + @"\shell\01_open", "Open && Edit PDF in Selsalix", icoPath, "\"" + exePath + "\" \"%1\"");
                AddVerb(verbKey + @"\shell\02_compress", "Compress PDF (Selsalix)", icoPath, "\"" + exePath + "\" \"%1\" --compress");
                AddVerb(verbKey + @"\shell\03_sanitize", "True Redact && Strip Metadata", icoPath, "\"" + exePath + "\" \"%1\" --sanitize");
                AddVerb(verbKey + @"\shell\04_standards", "Audit ISO 14289-1 PDF/UA && PDF/X", icoPath, "\"" + exePath + "\" \"%1\" --standards");
            }
 
            if (registerSendTo)
            {
                string sendToPath = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
                string shortcutPath = Path.Combine(sendToPath, "Print to Selsalix PDF.lnk");
                // Passes only --print; Explorer appends the selected files as further arguments,
                // which Main scans after the verb.
                CreateShortcut(shortcutPath, exePath, "--print", icoPath, "Convert any image, text, or document to PDF with SolteVio Pro");
            }
 
            // Start Menu group (folder "Selsalix") — per-product entry
            string startMenuGroup = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs", Publisher
            );
            // CreateDirectory does nothing when the folder exists, so repeated registration just
            // rewrites the shortcut.
            Directory.CreateDirectory(startMenuGroup);
            CreateShortcut(Path.Combine(startMenuGroup, AppName + ".lnk"), exePath, "", icoPath,
                "SolteVio Pro — Enterprise PDF Editor, Redactor & ISO Auditor");
            if (createDesktopShortcut)
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                CreateShortcut(Path.Combine(desktopPath, AppName + ".lnk"), exePath, "", icoPath, AppName);
            }
        }
 
        /// <summary>
        /// Each verb is two keys: the menu key with title and quoted icon, and its command subkey
        /// whose default value is the command line Explorer runs.
        /// </summary>
        private static void AddVerb(string subKeyPath, string title, string icoPath, string command)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyPath))
            {
                key.SetValue("MUIVerb", title);
                key.SetValue("Icon", "\"" + icoPath + "\"");
            }
            using (Microsoft.Win32.RegistryKey cmdKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subKeyPath + @"\command"))
            {
                cmdKey.SetValue("", command);
            }
        }
 
        /// <summary>
        /// Creates the per-user Programs and Features entry; the uninstaller path is quoted, and
        /// the quiet variant appends /S. NoModify and NoRepair hide those options.
        /// </summary>
        public static void RegisterUninstaller(string installDir, string exePath, string uninstallExePath, string icoPath)
        {
            string regKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolteVio";
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", AppVersion);
                key.SetValue("Publisher", Publisher);
                key.SetValue("DisplayIcon", "\"" + icoPath + "\"");
                key.SetValue("InstallLocation", installDir);
                key.SetValue("UninstallString", "\"" + uninstallExePath + "\"");
                key.SetValue("QuietUninstallString", "\"" + uninstallExePath + "\" /S");
                key.SetValue("URLInfoAbout", AppUrl);
                key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", 2840, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Each removal stands alone and swallows errors, so a missing key or shortcut does not
        /// stop the rest; the menu tree deletion also removes every verb and command subkey that
        /// AddVerb wrote.
        /// </summary>
        public static void UnregisterAll()
        {
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\SystemFileAssociations\.pdf\shell\SolteVio", false); } catch { }
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolteVio", false); } catch { }
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "Print to Selsalix PDF.lnk"));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SolteVio Pro.lnk"));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", Publisher, "SolteVio Pro.lnk"));
        }
 
        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
 
        /// <summary>
        /// Builds a .lnk through the WScript.Shell COM object using late binding. If the ProgID is
        /// not registered it returns quietly, and any COM failure is swallowed, so callers get no
        /// sign that no shortcut was made. The working directory is the target's folder; empty
        /// arguments or icon leave those properties unset.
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
                if (!String.IsNullOrEmpty(arguments)) shortcut.Arguments = arguments;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                if (!String.IsNullOrEmpty(iconLocation)) shortcut.IconLocation = iconLocation;
                shortcut.Description = description;
                shortcut.Save();
            }
            catch { }
        }
    }
}

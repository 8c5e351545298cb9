/*
 * Installs, updates and removes a Chrome extension for the current Windows user, either silently
 * or through a small dialog. Main reads the flags and fills the shared static paths and registry
 * key that every other Setup method reads, so it must run before Install or Uninstall. Install
 * unpacks the embedded ZIP into the extension folder, keeps a copy of the running file as
 * Uninstall.exe and writes an uninstall entry under the current user's registry hive. Uninstall
 * removes that entry and the extension folder. When it runs from inside the install folder, it
 * starts a temp copy with --remove-from and --wait, and that copy deletes the folder once this
 * process exits, then schedules its own deletion.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Welvorix.ExtSetup {
    /// <summary>
    /// Installs the MELRATRA extension for the current Windows user: the extension
    /// travels inside this file as an embedded ZIP resource, is unpacked into a
    /// local folder that Chrome loads, and this file is kept as the uninstaller.
    /// </summary>
    static class Setup {
        /// <summary>
        /// Written as DisplayVersion, which Installed() later reads back to choose between Install
        /// and Update wording.
        /// </summary>
        public const string Version = "0.8.6";
        const string AppName = "MELRATRA for Chrome";

        static string root;     // only used by the --test-root mode
        static string appDir;
        static string regKey;
        /// <summary>
        /// True when --test-root is given; it switches to a separate folder and a separate registry
        /// key, so a test install leaves the real entry alone.
        /// </summary>
        static bool test;

        [STAThread]
        static int Main(string[] args) {
            bool quiet      = Has(args, "--quiet");
            string testRoot = Arg(args, "--test-root");

            // For example, "--test-root C:\t" gives appDir C:\t\app and the key ending in -Test.
            test = testRoot != null;
            if (test) {
                root    = Path.GetFullPath(testRoot);
                appDir  = Path.Combine(root, "app");
                regKey  = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MELRATRA-Extension-Test";
            } else {
                // The real install lives under the user's LocalApplicationData, so no admin rights
                // are needed.
                appDir  = Path.Combine(Environment.GetFolderPath(
                              Environment.SpecialFolder.LocalApplicationData), "Programs", "MELRATRA");
                regKey  = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MELRATRA-Extension";
            }

            // Re-entered by our own uninstaller after it copies itself out of the
            // folder it is deleting (a folder cannot delete the file it runs from).
            string remove = Arg(args, "--remove-from");
            // This branch skips install and UI entirely and returns RemoveFolder's exit code.
            if (remove != null) {
                int wait;
                // Waits up to 1,800,000 ms (30 minutes) for the parent to exit. If that process is
                // already gone, GetProcessById throws and the empty catch lets removal start at
                // once. A missing or non-numeric --wait skips waiting.
                if (int.TryParse(Arg(args, "--wait"), out wait)) {
                    try { Process.GetProcessById(wait).WaitForExit(1800000); } catch { }
                }
                return RemoveFolder(remove);
            }

            bool uninstall = Has(args, "--uninstall");

            // Quiet mode shows no window: exit code 0 on success, or 1 with the exception message
            // on standard error.
            if (quiet) {
                try {
                    if (uninstall) Uninstall(); else Install();
                    return 0;
                } catch (Exception ex) {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm(uninstall));
            return 0;
        }

        /// <summary>
        /// A flag counts if it appears anywhere in the arguments, matched exactly and
        /// case-sensitively.
        /// </summary>
        static bool Has(string[] a, string k) { return Array.IndexOf(a, k) >= 0; }

        /// <summary>
        /// Returns the argument after the key: {"--wait","1234"} gives "1234". The key being last
        /// or absent gives null.
        /// </summary>
        static string Arg(string[] a, string k) {
            int i = Array.IndexOf(a, k);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        // ─── install / uninstall ──────────────────────────────────────────

        public static string ExtDir { get { return Path.Combine(appDir, "extension"); } }

        /// <summary>
        /// Relies on Main having set appDir, regKey and test. Running it again over an existing
        /// install overwrites it in place.
        /// </summary>
        public static void Install() {
            Directory.CreateDirectory(appDir);

            // Unpack the embedded extension. This exact folder is what Chrome
            // loads, so updating means overwriting it in place.
            string ext = ExtDir;
            // Deleting first means files dropped from a newer payload don't linger from the
            // previous version.
            if (Directory.Exists(ext)) Directory.Delete(ext, true);
            Directory.CreateDirectory(ext);

            using (Stream s = Assembly.GetExecutingAssembly()
                         .GetManifestResourceStream("payload.zip")) {
                if (s == null) throw new InvalidOperationException("Setup is damaged: MELRATRA is missing inside it.");
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry e in zip.Entries) {
                        // GetFullPath resolves ".." segments, so an entry like "../x.js" lands
                        // outside ext and fails the next check. The separator appended to ext
                        // stops a sibling folder such as "extension2" from passing the prefix
                        // test.
                        string dest = Path.GetFullPath(Path.Combine(ext, e.FullName));
                        // Never write outside the target folder (zip-slip).
                        if (!dest.StartsWith(ext + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Setup is damaged.");
                        // ZIP entries whose names end in "/" are folders and have no content to
                        // copy.
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                        // Entries can arrive before, or without, an entry for their folder, so the
                        // parent is created for each file.
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (Stream src = e.Open())
                        using (FileStream dst = File.Create(dest))
                            src.CopyTo(dst);
                    }
                }
            }
            // Chrome needs manifest.json at the root of the folder it loads. A payload wrapped in
            // an extra top-level folder fails here instead of in Chrome.
            if (!File.Exists(Path.Combine(ext, "manifest.json")))
                throw new InvalidOperationException("Setup is damaged: manifest.json is missing.");

            // Keep a copy of this file as the uninstaller — Windows calls that from
            // Settings > Apps without us running.
            string self = Assembly.GetExecutingAssembly().Location;
            string unin = Path.Combine(appDir, "Uninstall.exe");
            // Skips the copy when the running file already is Uninstall.exe, because a running
            // file cannot be copied over itself.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(unin), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, unin, true);

            // Sums every file under appDir, Uninstall.exe included, in bytes.
            long size = 0;
            foreach (string f in Directory.GetFiles(appDir, "*", SearchOption.AllDirectories))
                size += new FileInfo(f).Length;

            // Makes the uninstall commands reopen the same test root, e.g. ` --test-root "C:\t"`.
            // It is empty for a real install.
            string tag = test ? " --test-root \"" + root + "\"" : "";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(regKey)) {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "MELRATRA");
                k.SetValue("DisplayIcon", unin + ",0");
                k.SetValue("InstallLocation", appDir);
                k.SetValue("UninstallString", "\"" + unin + "\" --uninstall" + tag);
                k.SetValue("QuietUninstallString", "\"" + unin + "\" --uninstall --quiet" + tag);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is in kilobytes: 3,145,728 bytes gives 3072.
                k.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
                // Local date in yyyyMMdd form.
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }

        public static void Uninstall() {
            // Each step swallows its own errors, so a missing key or locked folder doesn't stop
            // the steps after it.
            try { Registry.CurrentUser.DeleteSubKeyTree(regKey, false); } catch { }

            try {
                if (Directory.Exists(ExtDir)) Directory.Delete(ExtDir, true);
            } catch { }

            // We are running out of a file inside the folder we are deleting, so
            // hand off to a copy made in the temp dir and exit.
            string self = Assembly.GetExecutingAssembly().Location;
            // Running from the install folder means the folder can't be deleted by this process,
            // so a temp copy does it.
            if (self.StartsWith(appDir, StringComparison.OrdinalIgnoreCase)) {
                // Eight hex characters from a new GUID keep concurrent runs apart. The fixed
                // prefix is what RemoveFolder checks to decide on self-deletion.
                string tmp = Path.Combine(Path.GetTempPath(),
                    "MELRATRA-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(self, tmp, true);
                var psi = new ProcessStartInfo(tmp,
                    "--remove-from \"" + appDir + "\" --wait " + Process.GetCurrentProcess().Id);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
                return;
            }
            // Reached when running from outside appDir, so the folder can be removed directly.
            RemoveFolder(appDir);
        }

        /// <summary>
        /// Tries up to 40 times, 250 ms apart (about 10 seconds), to ride out files still locked.
        /// It returns 0 even if the folder is still there afterwards.
        /// </summary>
        static int RemoveFolder(string dir) {
            for (int i = 0; i < 40; i++) {
                try {
                    if (!Directory.Exists(dir)) break;
                    // Removes top-level files, then each subfolder recursively, then the now-empty
                    // folder. A failure at any step restarts the whole pass.
                    foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
                    foreach (string d in Directory.GetDirectories(dir)) Directory.Delete(d, true);
                    Directory.Delete(dir);
                    break;
                } catch { Thread.Sleep(250); }
            }
            // Only the copy made in the temp dir deletes itself, after this
            // process exits.
            string running = Assembly.GetExecutingAssembly().Location;
            // ping -n 3 against loopback gives roughly a two-second delay, so this process has
            // exited before del runs against its file.
            if (Path.GetFileName(running).StartsWith("MELRATRA-Uninstall-", StringComparison.OrdinalIgnoreCase)) {
                try {
                    var psi = new ProcessStartInfo("cmd.exe",
                        "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + running + "\"");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    Process.Start(psi);
                } catch { }
            }
            return 0;
        }

        /// <summary>
        /// Returns the stored DisplayVersion, or null when the key is missing; null means a fresh
        /// install.
        /// </summary>
        public static string Installed() {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(regKey))
                return k == null ? null : k.GetValue("DisplayVersion") as string;
        }

        // ─── Google Chrome detection ──────────────────────────────────────

        public static string ChromePath() {
            // Reads the default value of Chrome's App Paths entry, current user first and then
            // machine-wide, and accepts it only if the file exists. Otherwise it falls back to
            // three usual install folders, returning null when none exists.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
                try {
                    using (RegistryKey k = hive.OpenSubKey(
                               @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe")) {
                        string v = k == null ? null : k.GetValue(null) as string;
                        if (!string.IsNullOrEmpty(v) && File.Exists(v)) return v;
                    }
                } catch { }
            }
            string[] guess = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Google\Chrome\Application\chrome.exe"),
            };
            foreach (string g in guess) if (File.Exists(g)) return g;
            return null;
        }
    }

    /// <summary>
    /// One fixed-size dialog in one of two modes, chosen at construction: install/update or remove.
    /// Both modes call the static Setup methods through Run.
    /// </summary>
    sealed class SetupForm : Form {
        static readonly Color Bg    = Color.FromArgb(12, 11, 9);
        static readonly Color Gold  = Color.FromArgb(232, 189, 98);
        static readonly Color Text1 = Color.FromArgb(230, 226, 216);
        static readonly Color Text2 = Color.FromArgb(160, 152, 136);

        readonly bool uninstall;
        readonly Label head, body, status;
        readonly Button go, cancel, chrome, copy;

        public SetupForm(bool uninstall) {
            this.uninstall = uninstall;
            Text = uninstall ? "Remove MELRATRA" : "MELRATRA Setup " + Setup.Version;
            // Uses the icon embedded in the running file. A failure keeps the default form icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
            catch { }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 400);
            BackColor = Bg;
            Font = new Font("Segoe UI", 10f);

            head = new Label { Left = 28, Top = 22, Width = 504, Height = 40,
                               ForeColor = Gold, Font = new Font("Segoe UI Semibold", 18f),
                               Text = uninstall ? "Remove MELRATRA" : "MELRATRA " + Setup.Version };
            body = new Label { Left = 28, Top = 68, Width = 504, Height = 220, ForeColor = Text1 };
            status = new Label { Left = 28, Top = 292, Width = 504, Height = 44,
                                 ForeColor = Text2, Font = new Font("Segoe UI", 9.5f) };

            go = new Button { Left = 324, Top = 348, Width = 112, Height = 34, FlatStyle = FlatStyle.Flat,
                              BackColor = uninstall ? Color.FromArgb(220, 76, 76) : Gold,
                              ForeColor = Color.FromArgb(20, 16, 5), Font = new Font("Segoe UI Semibold", 10f) };
            cancel = new Button { Left = 444, Top = 348, Width = 88, Height = 34, FlatStyle = FlatStyle.Flat,
                                  BackColor = Color.FromArgb(36, 32, 26), ForeColor = Text1, Text = "Cancel" };
            // The chrome and copy buttons stay hidden until a successful install, when Run shows
            // them.
            chrome = new Button { Left = 28, Top = 348, Width = 178, Height = 34, FlatStyle = FlatStyle.Flat,
                                  BackColor = Gold, ForeColor = Color.FromArgb(20, 16, 5),
                                  Font = new Font("Segoe UI Semibold", 10f),
                                  Text = "Open Chrome extensions", Visible = false };
            copy   = new Button { Left = 214, Top = 348, Width = 140, Height = 34, FlatStyle = FlatStyle.Flat,
                                  BackColor = Color.FromArgb(36, 32, 26), ForeColor = Text1,
                                  Text = "Copy folder path", Visible = false };
            foreach (Button b in new[] { go, cancel, chrome, copy }) b.FlatAppearance.BorderSize = 0;

            Controls.AddRange(new Control[] { head, body, status, go, cancel, chrome, copy });
            cancel.Click += (s, e) => Close();
            chrome.Click += (s, e) => OpenChrome();
            copy.Click   += (s, e) => CopyPath();
            // Enter presses go and Esc presses cancel. Run later moves Enter to cancel once the
            // work is done.
            AcceptButton = go; CancelButton = cancel;

            if (uninstall) {
                body.Text = "This removes the MELRATRA files from this PC and its entry in Settings > Apps.\n\n"
                          + "Also remove MELRATRA from Chrome: open chrome://extensions and click "
                          + "Remove on MELRATRA. Your licence and server data are not affected.";
                go.Text = "Remove";
                go.Click += (s, e) => Run(Setup.Uninstall, "MELRATRA was removed from this PC.\n\n"
                                                         + "Remember to click Remove on MELRATRA in chrome://extensions too.");
            } else {
                string had = Setup.Installed();
                body.Text = "Signals, Pair DNA, paper trading, backtest and Auto Trade for Pocket Option, "
                          + "inside Google Chrome.\n\nInstalls for this Windows user only. No admin rights needed.\n\n"
                          + "Folder: " + Setup.ExtDir;
                // With 0.8.5 installed and no Chrome, this reads "Installed now: 0.8.5. … stay."
                // then a newline and the Chrome warning. With neither, status stays empty.
                status.Text = (had != null ? "Installed now: " + had + ". It will be updated. Your settings "
                                            + "and records in Chrome stay." : "")
                            + (Setup.ChromePath() == null
                                ? (had != null ? "\n" : "") + "Google Chrome was not found on this PC. Install Chrome first."
                                : "");
                go.Text = had != null ? "Update" : "Install";
                // Passes null because the install path builds its own success text in Run.
                go.Click += (s, e) => Run(Setup.Install, null);
            }
        }

        /// <summary>
        /// The work runs synchronously on the UI thread, so Refresh is needed to paint
        /// "Installing..." before the window stops repainting. On failure both buttons are
        /// re-enabled so the user can retry or close.
        /// </summary>
        void Run(Action work, string done) {
            go.Enabled = false; cancel.Enabled = false;
            status.ForeColor = Text2;
            status.Text = uninstall ? "Removing..." : "Installing...";
            Refresh();
            try {
                work();
                go.Visible = false;
                cancel.Text = "Close"; cancel.Enabled = true;
                AcceptButton = cancel;
                status.ForeColor = Gold;

                if (uninstall) {
                    body.Text = done;
                    status.Text = "Done.";
                    return;
                }

                // Copy the folder path so Chrome's folder picker is one paste away.
                CopyPath();
                // The status message set by CopyPath is replaced a few lines down by the
                // installed-version message.
                head.Text = "Last step in Chrome";
                body.Text = "Chrome only lets you add MELRATRA yourself, once:\n\n"
                          + "1.  Click \"Open Chrome extensions\" below.\n"
                          + "2.  Switch on \"Developer mode\" (top right).\n"
                          + "3.  Click \"Load unpacked\" and choose this folder "
                          + "(the path is already copied, paste it with Ctrl+V):\n"
                          + "      " + Setup.ExtDir + "\n"
                          + "4.  Open Pocket Option and sign in from the MELRATRA icon.\n\n"
                          + "Already added before? Just click Reload on MELRATRA in chrome://extensions, "
                          + "then F5 on Pocket Option.";
                status.Text = "MELRATRA " + Setup.Version + " is installed.";
                chrome.Visible = true;
                copy.Visible = true;
            } catch (Exception ex) {
                status.ForeColor = Color.FromArgb(239, 68, 68);
                status.Text = "Could not finish: " + ex.Message;
                go.Enabled = true; cancel.Enabled = true;
            }
        }

        /// <summary>
        /// Clipboard errors are ignored and leave status unchanged. The install path calls this
        /// automatically, and the copy button calls it again on demand.
        /// </summary>
        void CopyPath() {
            try {
                Clipboard.SetText(Setup.ExtDir);
                status.Text = "Folder path copied: " + Setup.ExtDir;
            } catch { }
        }

        void OpenChrome() {
            // chrome:// links cannot be opened through Process.Start reliably, so
            // launch Chrome itself on the extensions page.
            string chrome = Setup.ChromePath();
            // Chrome may have been removed since the dialog opened, so the lookup runs again on
            // each click.
            if (chrome == null) {
                status.ForeColor = Color.FromArgb(239, 68, 68);
                status.Text = "Google Chrome was not found. Install Chrome, then open chrome://extensions.";
                return;
            }
            try {
                var psi = new ProcessStartInfo(chrome, "chrome://extensions/");
                // Starts chrome.exe directly with the extensions URL as its command-line argument.
                psi.UseShellExecute = false;
                Process.Start(psi);
            } catch (Exception ex) {
                status.ForeColor = Color.FromArgb(239, 68, 68);
                status.Text = "Could not open Chrome: " + ex.Message;
            }
        }
    }
}

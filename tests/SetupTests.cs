/*
 * Runs the built installer end to end against a per-test root folder and one fixed per-user
 * uninstall registry key. Silent runs go through Mono, which starts a child process with the stubs
 * folder first on PATH, optionally redirects TMPDIR, and blocks until it exits. Dialog runs go
 * through Open, which invokes the installer's entry point on an STA thread in this process. Text
 * and Click then marshal onto that thread with Invoke. The constructor clears the registry key
 * before each test, and WaitFor polls for effects that finish after a call or process returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Welvorix.ExtSetup.Tests {
    // Each test runs the built Setup.exe as a user does: silent modes as a process under Mono, the dialogs
    // through its Main in this process (so their labels can be read), both with a --test-root of their own.
    public class SetupTests {
        /// <summary>
        /// All tests share this key, so the constructor deletes it first and each test can assert
        /// on it from a known empty state.
        /// </summary>
        const string TestKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MELRATRA-Extension-Test";
        static readonly string Bin = Path.GetDirectoryName(typeof(SetupTests).Assembly.Location);
        static readonly string Exe = Path.Combine(Bin, "Setup.exe");
        /// <summary>
        /// Four levels up from the test output folder; putting it first on PATH lets programs there
        /// shadow same-named ones for the child process.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
        /// <summary>
        /// A fresh GUID per instance gives each test its own root; nothing creates it here, so
        /// Setup or the test itself must make it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));

        // Every test starts with no test install registered.
        public SetupTests() { Registry.CurrentUser.DeleteSubKeyTree(TestKey, false); }

        static Process Mono(string args, string tmp = null) {
            var psi = new ProcessStartInfo("mono", args) { UseShellExecute = false, RedirectStandardError = true };
            // Colon-separated as on Unix; stubs come first so they win the lookup.
            psi.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            // Mono takes its temp path from TMPDIR, so the uninstaller's temp copy lands in a
            // folder the test can inspect.
            if (tmp != null) psi.EnvironmentVariables["TMPDIR"] = tmp;
            Process p = Process.Start(psi);
            p.WaitForExit();
            return p;
        }

        /// <summary>
        /// Returns null when the key is absent, which tests use to check that uninstall removed the
        /// registration.
        /// </summary>
        static RegistryKey Key() { return Registry.CurrentUser.OpenSubKey(TestKey); }

        static void WaitFor(Func<bool> done) {
            // At most 100 polls of 200 ms, about 20 seconds; the final check turns a timeout into
            // a test failure.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(200);
            Assert.True(done());
        }

        [Fact]
        public void SilentInstallUnpacksExtensionKeepsUninstallerAndRegisters() {
            Process p = Mono("\"" + Exe + "\" --quiet --test-root \"" + dir + "\"");
            Assert.Equal(0, p.ExitCode);
            Assert.True(File.Exists(Path.Combine(dir, "app", "extension", "manifest.json")));
            Assert.True(File.Exists(Path.Combine(dir, "app", "Uninstall.exe")));
            using (RegistryKey k = Key()) {
                Assert.Equal("0.8.6", k.GetValue("DisplayVersion"));
                // The registered uninstall command must carry the same quoted test root, so
                // uninstalling stays inside this test's folder.
                Assert.Contains("--uninstall --quiet --test-root \"" + dir + "\"", (string)k.GetValue("QuietUninstallString"));
            }
        }

        [Fact]
        public void SilentInstallIntoUnusableRootFailsWithMessage() {
            // A file at the root path means Setup cannot use it as a folder; the test expects exit
            // code 1 and a non-empty error, then removes the file.
            File.WriteAllText(dir, "a file, not a folder");
            Process p = Mono("\"" + Exe + "\" --quiet --test-root \"" + dir + "\"");
            Assert.Equal(1, p.ExitCode);
            Assert.NotEmpty(p.StandardError.ReadToEnd().Trim());
            File.Delete(dir);
        }

        [Fact]
        public void SilentUninstallHandsOffToTempCopyThatRemovesFolderAndItself() {
            Assert.Equal(0, Mono("\"" + Exe + "\" --quiet --test-root \"" + dir + "\"").ExitCode);
            string quiet;
            using (RegistryKey k = Key()) quiet = (string)k.GetValue("QuietUninstallString");
            string tmp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;

            // The command is passed exactly as registered. Registry and extension removal are
            // checked right away, but the app folder and temp copy are removed after exit, so they
            // are polled.
            Assert.Equal(0, Mono(quiet, tmp).ExitCode);
            Assert.Null(Key());
            Assert.False(Directory.Exists(Path.Combine(dir, "app", "extension")));
            WaitFor(() => !Directory.Exists(Path.Combine(dir, "app")));
            WaitFor(() => Directory.GetFiles(tmp).Length == 0);
        }

        // Starts Setup's Main on a UI thread of its own and returns its dialog once shown.
        static Form Open(string args, out Thread ui) {
            MethodInfo main = Assembly.LoadFrom(Exe).EntryPoint;
            // Splitting on single spaces means args cannot hold quoted paths, which is why dir is
            // passed unquoted here.
            var t = new Thread(() => Assert.Equal(0, main.Invoke(null, new object[] { args.Split(' ') })));
            // WinForms dialogs and the clipboard need an STA thread.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ui = t;
            Form f = null;
            WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible)) != null);
            return f;
        }

        static string Text(Form f, int i) { return (string)f.Invoke((Func<string>)(() => f.Controls[i].Text)); }

        static void Click(Form f, string button) {
            // Single throws unless exactly one control has that text.
            f.Invoke((Action)(() => ((Button)f.Controls.Cast<Control>().Single(c => c.Text == button)).PerformClick()));
        }

        static int[] ChromesOnExtensions() {
            // Scans numeric /proc entries for a command line naming the extensions page; the catch
            // covers processes that vanish mid-scan.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains("chrome://extensions/"); }
                              catch { return false; } })
                .Select(int.Parse).ToArray();
        }

        [Fact]
        public void SetupDialogInstallsShowsLastStepCopiesPathAndOpensChrome() {
            Process register = Process.Start(Path.Combine(Stubs, "register-chrome.sh"));
            register.WaitForExit();
            Assert.Equal(0, register.ExitCode);
            string ext = Path.Combine(dir, "app", "extension");
            Thread ui;
            Form f = Open("--test-root " + dir, out ui);
            // A fresh root has no install, so the status label starts empty.
            Assert.Equal("", Text(f, 2));
            Click(f, "Install");
            Assert.Equal("Last step in Chrome", Text(f, 0));
            Assert.Contains(ext, Text(f, 1));
            Assert.Equal("MELRATRA 0.8.6 is installed.", Text(f, 2));
            Assert.Equal(ext, (string)f.Invoke((Func<string>)Clipboard.GetText));
            Assert.True(File.Exists(Path.Combine(ext, "manifest.json")));

            Click(f, "Open Chrome extensions");
            WaitFor(() => ChromesOnExtensions().Length > 0);
            // Kills the browsers that were started so they do not outlive the test.
            foreach (int pid in ChromesOnExtensions()) Process.GetProcessById(pid).Kill();
            Click(f, "Close");
            ui.Join();

            // Reopening on the same root must report the version just installed.
            f = Open("--test-root " + dir, out ui);
            Assert.StartsWith("Installed now: 0.8.6. It will be updated.", Text(f, 2));
            Click(f, "Cancel");
            ui.Join();
        }

        [Fact]
        public void RemoveDialogRemovesInstallAndSaysDone() {
            Assert.Equal(0, Mono("\"" + Exe + "\" --quiet --test-root \"" + dir + "\"").ExitCode);
            Thread ui;
            Form f = Open("--uninstall --test-root " + dir, out ui);
            Click(f, "Remove");
            Assert.StartsWith("MELRATRA was removed from this PC.", Text(f, 1));
            Assert.Equal("Done.", Text(f, 2));
            Assert.Null(Key());
            Assert.False(Directory.Exists(Path.Combine(dir, "app")));
            Click(f, "Close");
            ui.Join();
        }
    }
}

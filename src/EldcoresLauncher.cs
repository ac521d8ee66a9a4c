/*
 * Checks for and launches the game client: a PowerShell script verifies or downloads a release,
 * then the launcher starts that release's executable. With --verify-only, Main runs Update once
 * and prints the executable path; otherwise it shows UpdateWindow, which runs Update on a worker
 * thread and starts the client it returns. Update runs the script hidden and takes the
 * VERIFIED_RELEASE= output line as the release folder. It then requires that folder to be a
 * 64-character lowercase hex name directly under .eldcores\releases before returning
 * Eldcores_<Renderer>.exe inside it. The window's closing flag drives cancellation, and
 * FormClosing waits for the running task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EldcoresLauncher
{
    internal static class Program
    {
        /// <summary>
        /// The trailing separator is trimmed so that Path.Combine and the releases prefix built in
        /// Update carry exactly one separator.
        /// </summary>
        internal static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        /// <summary>
        /// A launcher file name containing "OpenGL" selects that renderer, and any other name selects
        /// DX. The choice goes to the script and picks the client executable.
        /// </summary>
        internal static readonly string Renderer = Path.GetFileName(Application.ExecutablePath).IndexOf("OpenGL", StringComparison.OrdinalIgnoreCase) >= 0 ? "OpenGL" : "DX";

        [STAThread]
        private static void Main(string[] args)
        {
            // Console mode has no progress callback: success prints the path, and any failure goes
            // to stderr with exit code 1.
            if (Array.IndexOf(args, "--verify-only") >= 0)
            {
                try { Console.WriteLine("VERIFIED_EXECUTABLE=" + Update(null)); }
                catch (Exception error) { Console.Error.WriteLine(error.Message); Environment.ExitCode = 1; }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdateWindow());
        }

        /// <summary>
        /// Blocks until the script exits. It throws IOException for a missing script, a nonzero
        /// exit, no release line, a bad location or a missing executable, and
        /// OperationCanceledException once cancelled returns true.
        /// </summary>
        internal static string Update(Action<string> progress, Func<bool> cancelled = null)
        {
            string script = Path.Combine(Root, "Update-Eldcores.ps1");
            if (!File.Exists(script)) throw new IOException("Update-Eldcores.ps1 is missing. Extract the complete Eldcores package.");
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            var start = new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -Renderer " + Renderer + " -VerifyOnly");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Root;
            string release = null; var errors = new StringBuilder();
            using (var process = new Process())
            {
                process.StartInfo = start;
                process.OutputDataReceived += (sender, e) =>
                {
                    // A null or blank line is skipped. Only lines with the listed prefixes reach
                    // progress, and if several release lines arrive the last one wins.
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    if (e.Data.StartsWith("VERIFIED_RELEASE=", StringComparison.Ordinal)) release = e.Data.Substring("VERIFIED_RELEASE=".Length);
                    else if (progress != null && (e.Data.StartsWith("Checking Eldcores") || e.Data.StartsWith("Downloading Eldcores") || e.Data.StartsWith("Eldcores is up to date"))) progress(e.Data);
                };
                // Appending stops once 4000 characters are stored, so the total can exceed that by
                // at most one line.
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null && errors.Length < 4000) errors.AppendLine(e.Data); };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Cancellation is polled every 100 ms. The script is killed and awaited before
                // throwing, so it is not left running.
                while (!process.WaitForExit(100)) if (cancelled != null && cancelled()) { process.Kill(); process.WaitForExit(); throw new OperationCanceledException(); }
                // The untimed wait also lets the redirected output finish draining, so release is
                // set before it is checked.
                process.WaitForExit();
                if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(release)) throw new IOException("The client update could not finish. Please try again.\n" + errors);
            }
            string releases = Path.Combine(Root, ".eldcores", "releases") + Path.DirectorySeparatorChar;
            // GetFullPath resolves relative and ".." segments before the prefix test. For example,
            // with Root C:\Game, C:\Game\.eldcores\releases\..\x becomes C:\Game\.eldcores\x and
            // fails. Uppercase hex also fails, because the regex is case-sensitive.
            string full = Path.GetFullPath(release);
            if (!full.StartsWith(releases, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(full.Substring(releases.Length), "^[a-f0-9]{64}$")) throw new IOException("The updater returned an invalid client location.");
            string executable = Path.Combine(full, "Eldcores_" + Renderer + ".exe");
            if (!File.Exists(executable)) throw new IOException("The verified client executable is missing.");
            return executable;
        }
    }

    internal sealed class UpdateWindow : Form
    {
        /// <summary>
        /// busy allows one update at a time. closing is volatile because the worker thread reads it
        /// through the cancel and progress callbacks.
        /// </summary>
        private readonly Label status; private readonly Button retry; private bool busy; private volatile bool closing; private Task<string> update;
        internal UpdateWindow()
        {
            Text = "Eldcores"; ClientSize = new Size(430, 156); StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; BackColor = Color.FromArgb(27, 30, 32);
            ForeColor = Color.FromArgb(236, 222, 183); Font = new Font("Segoe UI", 10F);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var title = new Label() { Text = "Eldcores", Font = new Font("Segoe UI", 19F, FontStyle.Bold), AutoSize = true, Location = new Point(22, 15) };
            status = new Label() { Text = "Checking for updates...", AutoSize = false, Location = new Point(24, 61), Size = new Size(382, 25) };
            var progress = new ProgressBar() { Style = ProgressBarStyle.Marquee, Location = new Point(25, 96), Size = new Size(380, 13), MarqueeAnimationSpeed = 30 };
            retry = new Button() { Text = "Try again", Location = new Point(305, 119), Size = new Size(100, 28), Visible = false };
            retry.Click += delegate { BeginUpdate(); };
            Controls.AddRange(new Control[] { title, status, progress, retry });
            Shown += delegate { BeginUpdate(); };
            // The update is awaited, so that the process lives until a running script has been killed.
            FormClosing += delegate { closing = true; try { if (update != null) update.Wait(); } catch (AggregateException) { } };
        }

        private async void BeginUpdate()
        {
            if (busy) return; busy = true; retry.Visible = false;
            try
            {
                // Storing the task lets FormClosing wait on it.
                string executable = await (update = Task.Run(RunUpdate));
                // If the window began closing during the update, the client is not started and no
                // error is shown.
                if (closing) return;
                status.Text = "Starting Eldcores...";
                var start = new ProcessStartInfo(executable);
                start.WorkingDirectory = Path.GetDirectoryName(executable);
                start.UseShellExecute = false;
                Process.Start(start);
                // busy is cleared before Close; the FormClosing wait then returns at once because
                // the task has finished.
                busy = false; Close();
            }
            catch (Exception error)
            {
                if (closing) return;
                // The retry button calls BeginUpdate again, which the cleared busy flag allows.
                busy = false; status.Text = "Unable to start. Please try again."; retry.Visible = true;
                MessageBox.Show(this, error.Message, "Eldcores", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Progress arrives on an output-reading thread, so it is marshalled with BeginInvoke and
        /// skipped once the form is closing or has no handle. InvalidOperationException covers a
        /// handle destroyed between the check and the call.
        /// </summary>
        private string RunUpdate() { return Program.Update(delegate(string message) { if (closing || IsDisposed || !IsHandleCreated) return; try { BeginInvoke((Action)delegate { status.Text = message; }); } catch (InvalidOperationException) { } }, delegate { return closing; }); }
    }
}

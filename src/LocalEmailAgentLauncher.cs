/*
 * Runs a background agent behind a single tray icon, one instance at a time. A named mutex tells
 * whether another instance already exists. If one does, the new launch only opens the local
 * dashboard in the browser and quits. Otherwise the tray context checks for a bundled Python
 * runtime and script and starts the script as a hidden child process. Choosing Exit, a failed
 * start, or the child ending all lead to ExitThreadCore, which removes the tray icon and kills the
 * child if it is still running.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LocalEmailAgentLauncher
{
    internal static class Program
    {
        private const string DashboardUrl = "http://127.0.0.1:8765/";
        internal const string ProductName = "BRILETEC Email Agent";
        /// <summary>
        /// Kept in a static field, and passed to GC.KeepAlive at the end of Main, so the mutex
        /// stays alive for the whole message loop.
        /// </summary>
        private static Mutex singleInstance;

        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // Asks for initial ownership; createdNew comes back false when another process already
            // holds this name, meaning an instance is running.
            singleInstance = new Mutex(true, "LocalEmailAgent-8D9A4BE1-8EA4-42DD-AC28-50EF8082453D", out createdNew);

            if (!createdNew)
            {
                // A repeated launch only brings up the dashboard served by the running instance,
                // then exits without creating a tray icon.
                OpenDashboard();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AgentApplicationContext context = new AgentApplicationContext();
            // The constructor may already have called ExitThread because of missing files or a
            // failed start; in that case the message loop is not started for a context that has
            // already shut down.
            if (!context.IsExiting)
            {
                Application.Run(context);
            }
            GC.KeepAlive(singleInstance);
        }

        internal static void OpenDashboard()
        {
            try
            {
                // Mono cannot shell-execute a URL (it reports the URL as a missing file), so on
                // Unix the desktop's opener is started directly.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    Process.Start(new ProcessStartInfo("xdg-open", DashboardUrl) { UseShellExecute = false });
                }
                else
                {
                    Process.Start(new ProcessStartInfo(DashboardUrl) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("The dashboard could not be opened.\n\n" + ex.Message, ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Owns the tray icon and the agent process for the life of the message loop.
    /// </summary>
    internal sealed class AgentApplicationContext : ApplicationContext
    {
        private readonly NotifyIcon trayIcon;
        private Process agentProcess;
        /// <summary>
        /// Set at the start of ExitThreadCore, before the child is killed, so the Exited event
        /// caused by that kill is ignored instead of being reported as a crash.
        /// </summary>
        private bool requestedExit;

        internal bool IsExiting
        {
            get { return requestedExit; }
        }

        internal AgentApplicationContext()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string runtime = Path.Combine(folder, "runtime", "pythonw.exe");
            string script = Path.Combine(folder, "app", "app.py");

            // This check runs before any UI is built, so trayIcon is still null on this path,
            // which is why the handlers test it for null.
            if (!File.Exists(runtime) || !File.Exists(script))
            {
                MessageBox.Show("The application files are incomplete. Keep BRILETEC Email Agent.exe, the app folder and the runtime folder together.",
                    "BRILETEC Email Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitThread();
                return;
            }

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open dashboard", null, delegate { Program.OpenDashboard(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Exit BRILETEC Email Agent", null, delegate { ExitThread(); });

            trayIcon = new NotifyIcon();
            trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            trayIcon.Text = "BRILETEC Email Agent - running";
            trayIcon.ContextMenuStrip = menu;
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { Program.OpenDashboard(); };

            // Creates app/data before the script starts; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Path.Combine(folder, "app", "data"));

            agentProcess = new Process();
            agentProcess.StartInfo = new ProcessStartInfo
            {
                FileName = runtime,
                Arguments = "\"" + script + "\"",
                WorkingDirectory = Path.Combine(folder, "app"),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Stops Python from writing bytecode cache files into the app folder.
            agentProcess.StartInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
            agentProcess.EnableRaisingEvents = true;
            // Raises Exited on the UI thread; Mono ends the message loop only from that thread.
            // Windows marshals through the menu only once it has a handle, and an unshown menu has
            // none, so reading Handle creates it here on the UI thread.
            IntPtr menuHandle = menu.Handle;
            agentProcess.SynchronizingObject = menu;
            agentProcess.Exited += AgentProcessExited;

            try
            {
                agentProcess.Start();
                // The balloon is shown for 2500 ms, and only after the child has actually started.
                trayIcon.ShowBalloonTip(2500, "BRILETEC Email Agent", "The agent is running. Double-click the tray icon to reopen the dashboard.", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                // The icon is hidden before the error dialog so it does not stay in the tray while
                // the dialog is open.
                trayIcon.Visible = false;
                MessageBox.Show("The email agent could not start.\n\n" + ex.Message,
                    "BRILETEC Email Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitThread();
            }
        }

        /// <summary>
        /// Exited is raised through the tray menu as SynchronizingObject, so this handler runs on
        /// the UI thread.
        /// </summary>
        private void AgentProcessExited(object sender, EventArgs e)
        {
            if (requestedExit)
            {
                return;
            }

            if (trayIcon != null)
            {
                trayIcon.Visible = false;
            }
            MessageBox.Show("The BRILETEC Email Agent stopped unexpectedly. Start it again, or review the application files if this continues.",
                "BRILETEC Email Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            ExitThread();
        }

        /// <summary>
        /// Every shutdown path passes through here, and it may run even when the constructor
        /// returned early. Either object may be null, and each one is released only if it exists.
        /// </summary>
        protected override void ExitThreadCore()
        {
            requestedExit = true;

            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }

            if (agentProcess != null)
            {
                try
                {
                    // Kill can throw if the child exits between this check and the call; the empty
                    // catch ignores that. WaitForExit then waits up to 3000 ms before disposal
                    // goes ahead.
                    if (!agentProcess.HasExited)
                    {
                        agentProcess.Kill();
                        agentProcess.WaitForExit(3000);
                    }
                }
                catch
                {
                }

                agentProcess.Dispose();
            }

            base.ExitThreadCore();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace LocalEmailAgentLauncher.Tests
{
    // Drives the built exe under Mono on the X display, with trayer holding its icon. One class, so
    // the tests run in sequence: the dashboard's port is fixed.
    public class LauncherTests
    {
        /// <summary>
        /// Dashboard output and opened.html must contain this text to count as the dashboard.
        /// </summary>
        private const string Page = "Email Agent dashboard";
        /// <summary>
        /// The exe is taken from the test assembly's folder: Layout copies it from there, and the
        /// second-copy test loads it by reflection.
        /// </summary>
        private static readonly string BuiltExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRILETEC Email Agent.exe");

        [Fact]
        public void StartsTheAgentAndExitsFromTheTray()
        {
            string folder = Layout(true);
            Launch(folder, delegate (Process launcher)
            {
                Assert.True(WaitFor(() => Dashboard().Contains(Page)), "the dashboard never answered");
                Assert.True(Directory.Exists(folder + "/app/data"));
                // After the menu exit, curl reaching nothing prints an empty string, and an empty
                // window search means no box was left open.
                Menu("Up");
                Assert.True(launcher.WaitForExit(5000), "the launcher did not end");
                Assert.Equal("", Dashboard());
                Assert.Equal("", Box());
            });
        }

        [Fact]
        public void OpensTheDashboardFromTheTray()
        {
            string folder = Layout(true);
            Launch(folder, delegate (Process launcher)
            {
                Assert.True(WaitFor(() => Dashboard().Contains(Page)), "the dashboard never answered");
                // A double-click on the icon is sent as two left clicks 100 ms apart.
                Tray("click --repeat 2 --delay 100 1");
                Assert.True(WaitFor(() => Opened(folder)), "double-click");
                // Removing the file means the next Opened check can only pass because of the menu
                // item, not the earlier double-click.
                File.Delete(folder + "/opened.html");
                Menu("Down");
                Assert.True(WaitFor(() => Opened(folder)), "Open dashboard");
            });
        }

        [Fact]
        public void SecondCopyOpensTheDashboardAndExits()
        {
            string folder = Layout(true);
            bool createdNew;
            // Mono sees a named mutex only inside one process, so this process plays the second copy.
            using (new Mutex(true, "LocalEmailAgent-8D9A4BE1-8EA4-42DD-AC28-50EF8082453D", out createdNew))
            {
                Launch(folder, delegate (Process launcher)
                {
                    Assert.True(WaitFor(() => Dashboard().Contains(Page)), "the dashboard never answered");
                    // The reflected Main runs in this process, so it reads BROWSER from this
                    // environment rather than from the launcher's start info.
                    Environment.SetEnvironmentVariable("BROWSER", Browser(folder));
                    MethodInfo main = Assembly.LoadFrom(BuiltExe).GetType("LocalEmailAgentLauncher.Program")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                    // On a thread of its own, so that a box left open fails the test instead of holding it.
                    Thread second = new Thread(delegate () { main.Invoke(null, null); }) { IsBackground = true };
                    second.Start();
                    Assert.True(second.Join(10000), "Main did not return");
                    Assert.True(WaitFor(() => Opened(folder)));
                    // pgrep -c prints a count, and "1" means the second copy started no further
                    // agent.
                    Assert.Equal("1", Run("pgrep", "-c -f app/app.py"));
                });
            }
        }

        [Fact]
        public void WarnsAndEndsWhenTheAgentStops()
        {
            // Holding the port makes the agent exit as soon as it starts.
            TcpListener port = new TcpListener(IPAddress.Loopback, 8765);
            // ReuseAddress lets the bind succeed while an earlier socket on the port is still
            // closing.
            port.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            port.Start();
            try
            {
                Launch(Layout(true), EndsOnceTheBoxIsClosed);
            }
            finally
            {
                // The port is released even when the test body throws.
                port.Stop();
            }
        }

        [Fact]
        public void EndsAfterABoxWhenTheAgentCannotRun()
        {
            // With only the exe in the folder the agent has nothing to run, so the launcher must
            // show a box, exit, and leave no app folder behind.
            string folder = Layout(false);
            Launch(folder, EndsOnceTheBoxIsClosed);
            Assert.False(Directory.Exists(folder + "/app"));
            Assert.Equal("", Dashboard());

            folder = Layout(true);
            // The files are all present, but without the execute bit the runtime cannot be
            // started.
            Run("chmod", "-x \"" + folder + "/runtime/pythonw.exe\"");
            Launch(folder, EndsOnceTheBoxIsClosed);
        }

        private static string Layout(bool withStandIns)
        {
            string folder = Path.Combine(Path.GetTempPath(), "launcher-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.Copy(BuiltExe, folder + "/" + Path.GetFileName(BuiltExe));
            if (withStandIns)
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                // Climbs from the test output folder, one parent at a time, up to the first folder
                // that holds stubs.
                while (!Directory.Exists(Path.Combine(root, "stubs")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd('/'));
                }
                // A single cp -r copies both runtime and app into the new folder.
                Run("cp", "-r \"" + root + "/stubs/runtime\" \"" + root + "/stubs/app\" \"" + folder + "\"");
            }
            return folder;
        }

        // xdg-open hands the page to this command, which saves it where a test reads it.
        private static string Browser(string folder)
        {
            return "curl -s -o " + folder + "/opened.html %s";
        }

        private static bool Opened(string folder)
        {
            return File.Exists(folder + "/opened.html") && File.ReadAllText(folder + "/opened.html").Contains(Page);
        }

        // Starts the launcher in folder, runs the test, then stops the launcher and its agent.
        private static void Launch(string folder, Action<Process> test)
        {
            // The exe path is quoted because its name contains spaces, and UseShellExecute is
            // false so the BROWSER entry can be set.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + folder + "/" + Path.GetFileName(BuiltExe) + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["BROWSER"] = Browser(folder);
            Process launcher = Process.Start(info);
            try
            {
                test(launcher);
            }
            finally
            {
                // Kill is called only on a process that is still running, since killing one that
                // has exited throws.
                if (!launcher.HasExited)
                {
                    launcher.Kill();
                }
                // pkill -f matches the full command line, so only the agent started from this
                // folder is stopped.
                Run("pkill", "-f " + folder + "/app/app.py");
            }
        }

        private static void EndsOnceTheBoxIsClosed(Process launcher)
        {
            Assert.True(WaitFor(() => Box() != ""), "no box appeared");
            // Pressing Return in the box closes it, after which the launcher is expected to end.
            Run("xdotool", "key --window " + Box() + " Return");
            Assert.True(launcher.WaitForExit(5000), "the launcher did not end");
        }

        // Acts on the tray icon, the only one in trayer's panel.
        private static void Tray(string action)
        {
            Assert.True(WaitFor(() => Run("xdotool", "search --onlyvisible --name ^panel$") != ""), "no tray");
            // %1 is the first window the search found, and the point 13,13 inside trayer's panel
            // is where the single icon sits.
            Run("xdotool", "search --onlyvisible --name ^panel$ mousemove --window %1 13 13 " + action);
        }

        // Opens the tray menu and picks its first item (Down) or its last (Up).
        private static void Menu(string key)
        {
            // A right-click opens the menu, and the pause gives it time to appear before the keys
            // are sent.
            Tray("click 3");
            Thread.Sleep(1000);
            Run("xdotool", "key " + key + " Return");
        }

        private static string Box()
        {
            return Run("xdotool", "search --onlyvisible --name \"^BRILETEC Email Agent$\"");
        }

        private static string Dashboard()
        {
            // -m 2 limits each request to two seconds, and curl prints nothing when no server
            // answers.
            return Run("curl", "-s -m 2 http://127.0.0.1:8765/");
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 60 checks, 250 ms apart (about 15 s), with a final check so the result
            // reflects the latest state.
            for (int i = 0; i < 60 && !condition(); i++)
            {
                Thread.Sleep(250);
            }
            return condition();
        }

        private static string Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Output is read fully before waiting so a full pipe cannot stall the child, and
                // the exit code is ignored: only the trimmed output counts.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }
}

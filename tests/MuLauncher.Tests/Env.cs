/*
 * Shared harness for the test classes. It builds a headless Avalonia app, runs code on its UI
 * thread, prepares launcher folders from the shipped launcher.ini, starts Python helper servers
 * from stubs/, and adds shortcuts for the main window. The static constructor puts stubs/bin first
 * on PATH and sets XDG_OPEN_LOG, so programs the launcher starts by name resolve to the scripts
 * there. Test parallelization is off because tests share process-wide state: environment
 * variables, Program.Cfg and Program.Args, Lang and Log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Controls;
using Avalonia.Threading;
using MuLauncher.App;
using MuLauncher.App.Views;
using MuLauncher.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(MuLauncher.Tests.Env))]

namespace MuLauncher.Tests
{
    /// <summary>The launcher as a player has it: a folder with the shipped launcher.ini (plus lines), its own DataDir, the stand-ins of stubs/.</summary>
    public static class Env
    {
        private static HeadlessUnitTestSession _session;
        private static readonly List<Process> _servers = new List<Process>();
        /// <summary>
        /// Stubs is found by walking up from the build output; Opened is a file path inside a fresh
        /// temp folder.
        /// </summary>
        public static readonly string Stubs = FindStubs(AppContext.BaseDirectory), Opened = Path.Combine(Temp(), "opened");

        static Env()
        {
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", Opened);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<LauncherApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        }

        public static void Ui(Action a)
        {
            // One session for the whole run, started on first use; every Ui call dispatches onto
            // it and blocks until the action completes.
            _session ??= HeadlessUnitTestSession.StartNew(typeof(Env));
            _session.Dispatch(a, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static string FindStubs(string dir)
        {
            // The trailing '/' is trimmed, so GetDirectoryName moves up exactly one level.
            return Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string Temp()
        {
            return Directory.CreateTempSubdirectory("mu").FullName;
        }

        public static Config Cfg(params string[] lines)
        {
            return Load(Temp(), lines);
        }

        /// <summary>Config.Load on a launcher folder; a second call on the same folder is the next start.</summary>
        public static Config Load(string dir, params string[] lines)
        {
            string ini = Path.Combine(dir, "launcher.ini");
            if (!File.Exists(ini))
            {
                // Only the first load of a folder writes launcher.ini (the shipped file plus
                // lines) and links resources. Later loads reuse both, so lines passed on a later
                // call are ignored.
                File.WriteAllLines(ini, File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "launcher.ini")).Concat(lines));
                Directory.CreateSymbolicLink(Path.Combine(dir, "resources"), Path.Combine(AppContext.BaseDirectory, "resources"));
            }
            // Set before Config.Load, so that this folder gets its own data directory.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            Config cfg = Config.Load(dir);
            Log.Init(cfg.DataDir);
            // Log and language are process-wide, so each load switches them over to this folder.
            Lang.Use(Lang.CodeOf(cfg.UserLang), cfg.ResourceDir);
            return cfg;
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port, which is released again for the
            // caller.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts a stand-in script of stubs/ on a free port (its last argument); killed when the tests end.</summary>
        public static int Stub(string script, params string[] args)
        {
            int port = FreePort();
            // The port is appended as the script's last argument.
            Process p = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(Stubs, script) }.Concat(args).Append(port.ToString())) { RedirectStandardOutput = true });
            _servers.Add(p);
            // The exit hook is registered once, with the first server, and kills every server
            // started in the run.
            if (_servers.Count == 1) AppDomain.CurrentDomain.ProcessExit += (s, e) => _servers.ForEach(x => x.Kill());
            // Waits up to 10 s, probing with 200 ms connection attempts, until the server accepts
            // connections.
            Assert.True(SpinWait.SpinUntil(() => Services.IsOnline("127.0.0.1", port, 200), 10000));
            return port;
        }

        /// <summary>A patch folder (the stand-in client as main.exe, two data files) signed by make_patch.py and served.</summary>
        public static string Patch(out string dir, params string[] makeArgs)
        {
            dir = Temp();
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            File.Copy(Path.Combine(Stubs, "mu_client.sh"), Path.Combine(dir, "main.exe"));
            // Random contents of 400000 and 1000 bytes; tests rely on these sizes.
            File.WriteAllBytes(Path.Combine(dir, "Data", "Terrain.bmd"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(400000));
            File.WriteAllBytes(Path.Combine(dir, "Data", "Item.bmd"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(1000));
            Sign(dir, makeArgs);
            // Returns the ini line pointing at manifest.json, served from the patch folder.
            return "PatchUrl=http://127.0.0.1:" + Stub("serve.py", dir) + "/manifest.json";
        }

        public static void Sign(string dir, params string[] makeArgs)
        {
            Run("python3", new[] { Path.Combine(Stubs, "make_patch.py"), dir }.Concat(makeArgs).ToArray());
        }

        public static string Run(string file, params string[] args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            // All of stdout is read before stderr, and the two are returned concatenated.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>Runs the UI's loop, timers included, until the condition holds (15 s at most).</summary>
        public static bool Until(Func<bool> done)
        {
            // The DispatcherFrame keeps the UI loop and its timers running. A thread-pool timer
            // posts the check every 20 ms, and the frame ends when the condition holds or after
            // 15000 ms. Once ok is true it stays true.
            DispatcherFrame frame = new DispatcherFrame();
            bool ok = false;
            Stopwatch clock = Stopwatch.StartNew();
            using (new Timer(_ => Dispatcher.UIThread.Post(() =>
            {
                ok = ok || done();
                if (ok || clock.ElapsedMilliseconds > 15000) frame.Continue = false;
            }), null, 0, 20))
                Dispatcher.UIThread.PushFrame(frame);
            return ok;
        }

        public static MainWindow Window(Config cfg, params string[] args)
        {
            // Program.Cfg and Program.Args are static, so they are set before the window is
            // constructed.
            Program.Cfg = cfg;
            Program.Args = args;
            MainWindow w = new MainWindow(cfg);
            w.Show();
            return w;
        }

        public static T Find<T>(this Window w) where T : Avalonia.Visual
        {
            return Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(w).OfType<T>().First();
        }

        public static void Start(this Window w)
        {
            w.Find<BottomView>().BtnStart.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }

        public static bool Ready(this Window w)
        {
            return w.StartText() == "START" && w.Find<BottomView>().BtnStart.IsEnabled;
        }

        public static string StartText(this Window w)
        {
            // The start button's content is a StackPanel whose first child is the label.
            return ((TextBlock)((Avalonia.Controls.StackPanel)w.Find<BottomView>().BtnStart.Content).Children[0]).Text;
        }
    }
}

/*
 * Drives the anti-cheat paths end to end. Each UI test installs the client from a signed patch
 * whose make_patch.py arguments mark processes to block or report, or files to protect, points
 * ReportUrl and AliveUrl at a local serve.py, and then presses the main window's start button.
 * Results are read from the JSON lines that serve.py stores under received/ and from the client's
 * client.log. The static _site links Guarded to Received, so Received always reads the folder of
 * the most recent Guarded call.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MuLauncher.App.Views;
using MuLauncher.Core;
using Xunit;

namespace MuLauncher.Tests
{
    public class AntiCheatTests
    {
        private static string _site;

        /// <summary>The client installed, reports and heartbeats going to a stand-in site whose records Received reads.</summary>
        private static Config Guarded(string[] lines, params string[] makeArgs)
        {
            // A fresh folder for each call, handed to serve.py.
            _site = Env.Temp();
            int port = Env.Stub("serve.py", _site);
            // The two address lines follow the test's own lines; makeArgs reach make_patch.py
            // through Installed.
            return GameTests.Installed(lines.Concat(new[] { "ReportUrl=http://127.0.0.1:" + port + "/report", "AliveUrl=http://127.0.0.1:" + port + "/alive" }).ToArray(), makeArgs);
        }

        private static string Received(string what)
        {
            string f = Path.Combine(_site, "received", what + ".jsonl");
            // Returns an empty string until something has arrived, so Contains checks keep waiting
            // under Env.Until instead of throwing.
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        private static Process Run(string name)
        {
            // Each copy gets its own temp folder, so its file name, and with it the process name
            // the launcher scans for, is exactly name.
            string exe = Path.Combine(Env.Temp(), name);
            // A copy of sleep run for 60 seconds gives a long-lived process under any chosen name.
            File.Copy("/bin/sleep", exe);
            // Execute permission is needed for Process.Start to run the copy.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return Process.Start(exe, "60");
        }

        private static void Answer(MainWindow w)
        {
            // Waits for a dialog owned by the window, then clicks the last button in it.
            Assert.True(Env.Until(() => w.OwnedWindows.Count > 0));
            w.OwnedWindows[0].GetVisualDescendants().OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        [Fact]
        public void BlockingProcessStopsStartAndReportOnlyOneIsReported()
        {
            Env.Ui(() =>
            {
                // One process name is set to block the start; the other is only to be reported.
                Config cfg = Guarded(new string[0], "--block", "cheatengine", "--report", "cheatlite");
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => w.Ready()));
                Process lite = Run("cheatlite"), engine = Run("cheatengine");
                w.Start();
                Answer(w);
                // With the blocking process alive, the start stops at the dialog and the client
                // never writes its log.
                Assert.Equal("", GameTests.ClientLog(cfg));
                engine.Kill();
                engine.WaitForExit();
                // Once the blocking process has exited, the start goes through, and the other
                // process still shows up in the report.
                w.Start();
                Assert.True(Env.Until(() => GameTests.ClientLog(cfg).Contains("connect") && Received("report").Contains("cheatlite")));
                lite.Kill();
                w.Close();
            });
        }

        [Fact]
        public void ChangedProtectedFileAsksForRepairAndUpdateRestoresIt()
        {
            Env.Ui(() =>
            {
                Config cfg = Guarded(new string[0], "--protect", "Data/Item.bmd");
                // Overwrites the protected file with 1000 zero bytes, the same size as the patch's
                // random 1000 bytes, so only a hash comparison sees the change.
                File.WriteAllBytes(Updater.LocalPath(cfg, "Data/Item.bmd"), new byte[1000]);
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => w.Ready()));
                w.Start();
                Answer(w);
                // Dismissing the dialog turns the button into UPDATE; the next press repairs the
                // file, and only then can the client connect.
                Assert.True(Env.Until(() => w.StartText() == "UPDATE"));
                w.Start();
                Assert.True(Env.Until(() => w.Ready()));
                w.Start();
                Assert.True(Env.Until(() => GameTests.ClientLog(cfg).Contains("connect")));
                w.Close();
            });
        }

        [Fact]
        public void IntegrityExitAddsAStrikeAndEnoughStrikesBanTheStart()
        {
            Env.Ui(() =>
            {
                // Two strikes are enough to ban the start.
                Config cfg = Guarded(new[] { "StrikesToBan=2" });
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => w.Ready()));
                w.Start();
                Assert.True(Env.Until(() => GameTests.ClientLog(cfg).Contains("connect")));
                // The test expects exit code 202, written to exit-code, to be reported as an
                // injected module and counted as the first strike, not yet blocking.
                File.WriteAllText(Path.Combine(cfg.ClientDir, "exit-code"), "202");
                Assert.True(Env.Until(() => Received("report").Contains("\"text\":\"integrity: foreign module injected\",\"strikes\":1,\"blocked\":false")));
                // A second strike is added directly. client.log is deleted, so an empty log proves
                // that the next start ran no client.
                Strikes.Add(cfg, "by hand");
                File.Delete(Path.Combine(cfg.ClientDir, "client.log"));
                w.Start();
                Assert.True(Env.Until(() => Received("report").Contains("\"strikes\":2,\"blocked\":true")));
                Assert.Equal("", GameTests.ClientLog(cfg));
                // Read back through a fresh load of the folder above ClientDir, so the count has
                // been saved.
                Assert.Equal(2, Strikes.Get(Env.Load(Path.GetDirectoryName(cfg.ClientDir))));
                w.Close();
            });
        }

        [Fact]
        public void WatchKillsTheClientWhenABlockedProcessAppears()
        {
            Env.Ui(() =>
            {
                // The patch's forceWatchInterval=3 overrides the ini's 60-second interval, so the
                // watch can react within Until's 15-second limit.
                Config cfg = Guarded(new[] { "WatchIntervalSec=60", "WatchAction=kill" }, "--block", "cheatengine", "--set", "forceWatchInterval=3");
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => w.Ready()));
                w.Start();
                Assert.True(Env.Until(() => GameTests.ClientLog(cfg).Contains("connect")));
                Process engine = Run("cheatengine");
                // Passes once the new process is reported and the client no longer runs, which
                // shows that WatchAction=kill took effect.
                Assert.True(Env.Until(() => Received("report").Contains("cheatengine") && !new Updater(cfg).IsGameRunning()));
                Assert.Equal(1, Strikes.Get(cfg));
                engine.Kill();
                engine.WaitForExit();
                w.Close();
            });
        }

        [Fact]
        public void ProblemsSplitByBlockingAndNothingIsSentWithoutAnAddress()
        {
            // No UI here: the static helpers are called directly.
            Config cfg = Guarded(new string[0]);
            var found = new List<CheatProblem>
            {
                new CheatProblem { Type = CheatProblem.Kind.Process, What = "cheatengine", Block = true },
                new CheatProblem { Type = CheatProblem.Kind.Module, What = "speed.dll", Block = false }
            };
            Assert.Equal("Forbidden program running: cheatengine", AntiCheat.Describe(AntiCheat.Blocking(found)));
            Assert.Equal("speed.dll", Assert.Single(AntiCheat.Warnings(found)).What);
            // Exit code 1 is not an integrity exit, so Describe gives null.
            Assert.Null(IntegrityExit.Describe(1));
            cfg.ReportUrl = "";
            // With ReportUrl emptied, Send posts nothing, while the heartbeat still reaches
            // AliveUrl. Waiting for the heartbeat also gives any report time to arrive before the
            // empty check.
            CheatReport.Send(cfg, "nowhere", 0, false);
            LauncherAlive.Beat(cfg, 2);
            Assert.True(SpinWait.SpinUntil(() => Received("alive").Contains("\"clients\":2"), 5000));
            Assert.Equal("", Received("report"));
        }
    }
}

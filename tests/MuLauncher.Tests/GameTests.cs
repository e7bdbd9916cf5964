/*
 * Tests for starting the client, writing its settings file and numbering sessions. Installed is
 * also used by the anti-cheat tests. It makes a signed patch, loads a launcher folder pointing at
 * it, and runs FetchManifest, Check and Apply, so the client files are in ClientDir before any
 * window opens.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.VisualTree;
using MuLauncher.App.Views;
using MuLauncher.Core;
using MuLauncher.Core.Platform;
using Xunit;

namespace MuLauncher.Tests
{
    public class GameTests
    {
        /// <summary>A launcher folder with the stand-in client installed from the patch.</summary>
        public static Config Installed(string[] lines, params string[] makeArgs)
        {
            // The patch line comes after the caller's lines.
            Config cfg = Env.Cfg(lines.Append(Env.Patch(out _, makeArgs)).ToArray());
            Updater u = new Updater(cfg);
            // fullHash is false: a fresh folder holds no client files, so the size check already
            // plans all of them.
            u.Apply(u.Check(u.FetchManifest(CancellationToken.None), false, CancellationToken.None), CancellationToken.None);
            return cfg;
        }

        public static string ClientLog(Config cfg)
        {
            string log = Path.Combine(cfg.ClientDir, "client.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void StartRunsTheClientAndReturnsToReadyWhenItExits()
        {
            Env.Ui(() =>
            {
                Config cfg = Installed(new string[0]);
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => w.Ready()));
                w.Find<BottomView>().CmbLang.SelectedItem = "Português";
                w.Start();
                // The client writes its log only after it starts, and the log shows the language
                // chosen in the combo.
                Assert.True(Env.Until(() => ClientLog(cfg).Contains("Language=Português")));
                Assert.Contains("connect /u127.0.0.1 /p55901 /n1", ClientLog(cfg));
                // While the client plays, start is disabled and the window is minimized.
                Assert.False(w.Find<BottomView>().BtnStart.IsEnabled);
                Assert.Equal(WindowState.Minimized, w.WindowState);
                // Writing 0 to exit-code ends the client; the launcher then restores the window
                // and re-enables start.
                File.WriteAllText(Path.Combine(cfg.ClientDir, "exit-code"), "0");
                Assert.True(Env.Until(() => w.Find<BottomView>().BtnStart.IsEnabled));
                Assert.Equal(WindowState.Normal, w.WindowState);

                w.Start();
                Assert.True(Env.Until(() => new Updater(cfg).IsGameRunning()));
                w.Close();
                // Closing the window is expected to end the running client.
                Assert.False(new Updater(cfg).IsGameRunning());
            });
        }

        [Fact]
        public void SettingsOkWritesTheClientsSettingsFile()
        {
            Env.Ui(() =>
            {
                Config cfg = Installed(new string[0]);
                // An existing file with a foreign key Server=kept. The rewrite keeps that line
                // first and writes the known keys in a fixed order.
                File.WriteAllText(Path.Combine(cfg.ClientDir, DesktopPlatform.SettingsFile), "Server=kept\nGraphics=Low\n");
                MainWindow w = Env.Window(cfg, "--settings");
                w.Find<SettingsView>().GetVisualDescendants().OfType<RadioButton>().First().IsChecked = true;
                w.Find<SettingsView>().Close(true);
                w.Close();
                string[] lines = File.ReadAllLines(Path.Combine(cfg.ClientDir, DesktopPlatform.SettingsFile));
                Assert.Equal(new[] { "Server=kept", "Graphics=Medium", "Resolution=1024x768", "Windowed=1", "ColorDepth=16", "Sound=1", "Music=1", "Language=English" }, lines);
                // Started directly as client number 1; the log must show that the client read the
                // new ColorDepth.
                Process p = PlatformServices.Current.Launcher.Start(cfg, 1);
                Assert.True(Env.Until(() => ClientLog(cfg).Contains("ColorDepth=16")));
                p.Kill();
            });
        }

        [Fact]
        public void NextNumberIsTheLowestFreeAndCloseAllEndsThem()
        {
            GameSession s = new GameSession();
            Process a = Process.Start("sleep", "30"), b = Process.Start("sleep", "30");
            s.Add(a, "Galvivan", s.NextNumber);
            s.Add(b, "Galvivan", s.NextNumber);
            // Numbers 1 and 2 are taken, so the next is 3; once the first process has exited, the
            // lowest free number is 1 again.
            Assert.Equal(3, s.NextNumber);
            a.Kill();
            a.WaitForExit();
            Assert.Equal(1, s.NextNumber);
            Assert.Equal(1, s.AliveCount);
            s.CloseAllAndWait(2000);
            Assert.Equal(0, s.AliveCount);
        }
    }
}

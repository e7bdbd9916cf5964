/*
 * Runs the launcher's web-facing features against local HTTP and TCP helper scripts. It covers nav
 * links, localized news and the online count in the views, skin caching, game server reachability,
 * handling of broken or missing feeds, and Discord rich presence over IPC. UI tests run inside
 * Env.Ui and close their window at the end.
 */
using System.Diagnostics;
using MuLauncher.App.Views;
using MuLauncher.Core;
using MuLauncher.Core.Platform;
using Xunit;

namespace MuLauncher.Tests
{
    public class SiteTests
    {
        /// <summary>
        /// Points the news, Discord widget and skin addresses at one local server that serves the
        /// site fixture folder, with the caller's config lines placed first. The news address keeps
        /// its {lang} placeholder for the launcher to fill in.
        /// </summary>
        private static Config Site(params string[] lines)
        {
            string site = "http://127.0.0.1:" + Env.Stub("serve.py", Path.Combine(Env.Stubs, "site"));
            return Env.Cfg(lines.Concat(new[] { "NewsUrl=" + site + "/news/{lang}.json", "DiscordWidget=" + site + "/widget.json", "SkinUrl=" + site + "/skin/" }).ToArray());
        }

        [Fact]
        public void NavLinksAndDiscordBoxOpenTheirAddresses()
        {
            Env.Ui(() =>
            {
                MainWindow w = Env.Window(Env.Cfg());
                ConfigTests.ClickNav(w, 1);
                // Only the last recorded address is checked, so earlier openings in the file do
                // not affect the result.
                Assert.True(Env.Until(() => File.Exists(Env.Opened) && File.ReadAllLines(Env.Opened).Last() == "http://127.0.0.1:8600/register"));
                w.Close();
            });
        }

        [Fact]
        public void ArtPanelShowsTheNewestNewsOfTheLanguageAndTheSidebarTheOnlineCount()
        {
            Env.Ui(() =>
            {
                MainWindow w = Env.Window(Site("UserLang=ru"));
                Assert.True(Env.Until(() => w.Find<ArtView>().ArtSubtitle == "Сезон 6 эпизод 3 запущен" && w.Find<ArtView>().ArtTitle == "2026-12-08"));
                Assert.True(Env.Until(() => w.Find<SidebarView>().DiscordOnline == 42));
                w.Close();
            });
        }

        [Fact]
        public void SkinFromTheSiteIsCachedAndAnnounced()
        {
            Config cfg = Site();
            bool changed = false;
            // The handler is attached before Start so that a change raised during startup is still
            // caught.
            SkinCache.Changed += () => changed = true;
            SkinCache.Start(cfg);
            Assert.True(SpinWait.SpinUntil(() => changed, 10000));
            Assert.Equal(Path.Combine(cfg.DataDir, "skin", "logo.png"), cfg.SkinPath("logo.png"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Env.Stubs, "site", "skin", "bg1.png")), File.ReadAllBytes(cfg.SkinPath("bg1.png")));
        }

        [Fact]
        public void ServerStatusFollowsTheGameServerPort()
        {
            int port = Env.Stub("gameserver.py");
            Assert.True(Services.IsOnline("127.0.0.1", port, 1000));
            // A port with nothing listening has to read as offline within the one-second timeout.
            Assert.False(Services.IsOnline("127.0.0.1", Env.FreePort(), 1000));
        }

        [Fact]
        public void UnreachableOrBrokenFeedsGiveNothing()
        {
            string dir = Env.Temp();
            File.WriteAllText(Path.Combine(dir, "bad.json"), "{ not json");
            string site = "http://127.0.0.1:" + Env.Stub("serve.py", dir);
            // Malformed JSON and a missing file both give an empty news list instead of an
            // exception. The Discord count reports the same failures as -1.
            Assert.Empty(Services.FetchNews(site + "/bad.json", out _));
            Assert.Empty(Services.FetchNews(site + "/missing.json", out _));
            Assert.Equal(-1, Services.FetchDiscordOnline(site + "/bad.json"));
            Assert.Equal(-1, Services.FetchDiscordOnline("http://127.0.0.1:" + Env.FreePort() + "/widget.json"));
        }

        [Fact]
        public void RichPresenceShowsServerAndGameAndClearsWhenTurnedOff()
        {
            string run = Env.Temp();
            // Discord IPC on Linux finds its socket under XDG_RUNTIME_DIR, so a fresh temp folder
            // keeps this test apart from any other client.
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", run);
            Process discord = Process.Start(new ProcessStartInfo("python3", Path.Combine(Env.Stubs, "discord_ipc.py")) { RedirectStandardOutput = true });
            Assert.Contains("discord stand-in", discord.StandardOutput.ReadLine());
            Config cfg = Env.Cfg();
            GameSession session = new GameSession();
            DiscordPresence.Report(cfg, session);
            // The second, unchanged report must send nothing new, because the next activity line
            // read after the session changes has to say Playing.
            DiscordPresence.Report(cfg, session);
            Assert.Contains("\"client_id\": \"1100000000000000001\"", discord.StandardOutput.ReadLine());
            Assert.Contains("\"state\": \"In the launcher\", \"details\": \"Galvivan\"", discord.StandardOutput.ReadLine());
            session.Add(Process.Start("sleep", "5"), "Galvivan", 1);
            DiscordPresence.Report(cfg, session);
            Assert.Contains("\"state\": \"Playing\"", discord.StandardOutput.ReadLine());
            // Turning presence off sends a null activity, which clears it, instead of just
            // stopping updates.
            cfg.UserDiscordPresence = false;
            DiscordPresence.Report(cfg, session);
            Assert.Contains("\"activity\": null", discord.StandardOutput.ReadLine());
            DiscordPresence.Shutdown();
            discord.Kill();
        }
    }
}

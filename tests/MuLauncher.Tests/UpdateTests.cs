/*
 * Tests the patch updater end to end against a locally served, signed manifest. It covers the
 * start button moving through UPDATE, DOWNLOAD CLIENT and START, auto-download, starting with the
 * server down, classified manifest failures, size-only versus hash checks, keeping files intact on
 * a bad hash or cancel, and progress reports. Env.Patch creates the patch folder and returns
 * config lines that point at it.
 */
using MuLauncher.App.Views;
using MuLauncher.Core;
using Xunit;

namespace MuLauncher.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateDownloadsMissingFilesWithTheManifestsHashes()
        {
            Env.Ui(() =>
            {
                Config cfg = Env.Cfg(Env.Patch(out string patch));
                MainWindow w = Env.Window(cfg);
                // With no client files the button offers an update, and once Start finishes it
                // switches to START.
                Assert.True(Env.Until(() => w.StartText() == "UPDATE"));
                w.Start();
                Assert.True(Env.Until(() => w.StartText() == "START"));
                // The test compares the two files through the same Sha256Of the updater uses, not
                // byte by byte.
                Assert.Equal(Updater.Sha256Of(Path.Combine(patch, "Data", "Terrain.bmd")), Updater.Sha256Of(Updater.LocalPath(cfg, "Data/Terrain.bmd")));
                Assert.True(GameStarter.IsGameInstalled(cfg));
                w.Close();
            });
        }

        [Fact]
        public void AutoDownloadUpdatesWithoutAClick()
        {
            Env.Ui(() =>
            {
                Config cfg = Env.Cfg(Env.Patch(out _), "AutoDownload=1");
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => GameStarter.IsGameInstalled(cfg) && w.StartText() == "START"));
                w.Close();
            });
        }

        [Fact]
        public void NoClientWithFullClientUrlOffersItsDownload()
        {
            Env.Ui(() =>
            {
                // With FullFromPatch=0 a missing client is not built from the patch, so the button
                // opens the full-client URL externally.
                MainWindow w = Env.Window(Env.Cfg(Env.Patch(out _), "FullFromPatch=0", "FullClientUrl=http://127.0.0.1/full.zip"));
                Assert.True(Env.Until(() => w.StartText() == "DOWNLOAD CLIENT"));
                w.Start();
                Assert.True(Env.Until(() => File.Exists(Env.Opened) && File.ReadAllLines(Env.Opened).Last() == "http://127.0.0.1/full.zip"));
                w.Close();
            });
        }

        [Fact]
        public void StoppedServerStillStartsAnInstalledClient()
        {
            Env.Ui(() =>
            {
                // Nothing listens on the free port, so the manifest fetch fails. An empty exe file
                // is enough for the window to reach Ready anyway.
                Config cfg = Env.Cfg("PatchUrl=http://127.0.0.1:" + Env.FreePort() + "/manifest.json");
                Directory.CreateDirectory(cfg.ClientDir);
                File.WriteAllText(Updater.LocalPath(cfg, cfg.ClientExe), "");
                MainWindow w = Env.Window(cfg);
                Assert.True(Env.Until(() => w.Ready()));
                w.Close();
            });
        }

        [Fact]
        public void ManifestFailuresKeepTheirReason()
        {
            Config cfg = Env.Cfg(Env.Patch(out string patch));
            Updater u = new Updater(cfg);
            Func<ManifestFailure> reason = () => Assert.Throws<ManifestException>(() => u.FetchManifest(CancellationToken.None)).Reason;
            // A trailing space changes the manifest bytes, so the old signature no longer matches.
            File.AppendAllText(Path.Combine(patch, "manifest.json"), " ");
            Assert.Equal(ManifestFailure.Signature, reason());
            // Re-signing with files set to a string passes the signature check but fails parsing,
            // which shows the two failures are reported separately.
            Env.Sign(patch, "--set", "files=\"none\"");
            Assert.Equal(ManifestFailure.Parse, reason());
            File.Delete(Path.Combine(patch, "manifest.json.sig"));
            Assert.Equal(ManifestFailure.Signature, reason());
            cfg.PatchUrl = "http://127.0.0.1:" + Env.FreePort() + "/manifest.json";
            Assert.Equal(ManifestFailure.Download, reason());
        }

        [Fact]
        public void CheckComparesSizesAndHashesOnlyOnRepair()
        {
            Config cfg = Env.Cfg(Env.Patch(out string patch, "--verify"));
            Updater u = new Updater(cfg);
            Manifest m = u.FetchManifest(CancellationToken.None);
            // Nothing is installed yet, so the plan lists three downloads.
            Assert.Equal(3, u.Check(m, false, CancellationToken.None).Download.Count);
            u.Apply(u.Check(m, false, CancellationToken.None), CancellationToken.None);
            Assert.False(u.Check(m, true, CancellationToken.None).NeedsUpdate);

            // After this write the quick check still finds nothing to do, so it compares sizes
            // only. The repair check hashes the file and flags it, and so does the anti-cheat
            // verify.
            File.WriteAllBytes(Updater.LocalPath(cfg, "Data/Item.bmd"), new byte[1000]);
            Assert.False(u.Check(m, false, CancellationToken.None).NeedsUpdate);
            UpdatePlan repair = u.Check(m, true, CancellationToken.None);
            Assert.Equal("Data/Item.bmd", Assert.Single(repair.Download).Path);
            Assert.Equal("Data/Item.bmd", Assert.Single(AntiCheat.VerifyAgainstMaster(cfg, m, CancellationToken.None)).What);
            // Now the size differs, so even the quick check flags the file. TotalBytes counts the
            // manifest's 1000 bytes, not the 5 bytes on disk.
            File.WriteAllBytes(Updater.LocalPath(cfg, "Data/Item.bmd"), new byte[5]);
            Assert.Equal(1000, u.Check(m, false, CancellationToken.None).TotalBytes);
            u.Apply(repair, CancellationToken.None);
            Assert.Empty(AntiCheat.VerifyAgainstMaster(cfg, m, CancellationToken.None));
        }

        [Fact]
        public void ApplyKeepsTheOldFileOnABadHashOrCancel()
        {
            Config cfg = Env.Cfg(Env.Patch(out string patch));
            Updater u = new Updater(cfg);
            Manifest m = u.FetchManifest(CancellationToken.None);
            Directory.CreateDirectory(Path.Combine(cfg.ClientDir, "Data"));
            File.WriteAllText(Updater.LocalPath(cfg, "Data/Item.bmd"), "old");
            // The served file no longer matches its manifest hash, so Apply throws IOException and
            // the old content stays.
            File.WriteAllBytes(Path.Combine(patch, "Data", "Item.bmd"), new byte[1000]);
            UpdatePlan plan = u.Check(m, false, CancellationToken.None);
            Assert.Throws<IOException>(() => u.Apply(plan, CancellationToken.None));
            Assert.Equal("old", File.ReadAllText(Updater.LocalPath(cfg, "Data/Item.bmd")));

            // A token that is already cancelled stops Apply before anything is replaced. No .part
            // files may be left behind in either failed case.
            Assert.ThrowsAny<OperationCanceledException>(() => u.Apply(plan, new CancellationToken(true)));
            Assert.Equal("old", File.ReadAllText(Updater.LocalPath(cfg, "Data/Item.bmd")));
            Assert.Empty(Directory.GetFiles(cfg.ClientDir, "*.part", SearchOption.AllDirectories));
        }

        [Fact]
        public void ApplyReportsBothBarsAndSpeed()
        {
            Config cfg = Env.Cfg(Env.Patch(out _));
            Updater u = new Updater(cfg);
            List<ProgressInfo> seen = new List<ProgressInfo>();
            u.Report += seen.Add;
            UpdatePlan plan = u.Check(u.FetchManifest(CancellationToken.None), false, CancellationToken.None);
            u.Apply(plan, CancellationToken.None);
            // The final report has the overall bar at 1, its byte count equal to the plan total,
            // and a measured speed above zero.
            Assert.True(seen.Last().Total == 1 && seen.Last().DoneBytes == plan.TotalBytes && seen.Last().SpeedBps > 0);
        }
    }
}

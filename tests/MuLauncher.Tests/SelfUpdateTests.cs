/*
 * Serves a signed manifest for a newer launcher, then takes the platform self-updater through
 * detection, a rejected download, an accepted download that starts the new build, cleanup, and a
 * no-update case. The served launcher is a shell script that writes its arguments to a file, and
 * that file shows the handoff happened.
 */
using MuLauncher.Core;
using MuLauncher.Core.Platform;
using Xunit;

namespace MuLauncher.Tests
{
    public class SelfUpdateTests
    {
        [Fact]
        public void NewerLauncherIsCheckedAndStartedToTakeThisOnesPlace()
        {
            string patch = Env.Temp(), args = Path.Combine(patch, "args");
            File.WriteAllText(Path.Combine(patch, "MuLauncher-9"), "#!/bin/sh\necho \"$@\" > " + args + "\n");
            Env.Sign(patch, "--launcher", "MuLauncher-9", "9.0.0");
            Config cfg = Env.Cfg("PatchUrl=http://127.0.0.1:" + Env.Stub("serve.py", patch) + "/manifest.json");
            Manifest m = new Updater(cfg).FetchManifest(CancellationToken.None);
            ISelfUpdater self = PlatformServices.Current.SelfUpdate;
            Assert.True(self.IsUpdateAvailable(m));
            string sha = m.LauncherSha256;
            // Replacing every copy of the first hex character with a different one makes the
            // expected hash wrong, so the download has to be refused.
            m.LauncherSha256 = sha.Replace(sha[0], sha[0] == 'a' ? 'b' : 'a');
            Assert.False(self.DownloadAndRestart(cfg, m, s => { }, CancellationToken.None));
            m.LauncherSha256 = sha;
            Assert.True(self.DownloadAndRestart(cfg, m, s => { }, CancellationToken.None));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(args) && File.ReadAllText(args) == "--apply-self-update " + Environment.ProcessPath + " 0\n", 5000));
            self.CleanupLeftovers(cfg);
            Assert.False(File.Exists(Environment.ProcessPath + ".new"));
            m.LauncherVersion = Config.Version;
            Assert.False(self.IsUpdateAvailable(m));
        }
    }
}

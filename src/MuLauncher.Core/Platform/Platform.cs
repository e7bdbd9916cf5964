/*
 * Starts the game client, writes its settings and replaces the launcher with a newer build, all
 * through one desktop class that serves as platform, game launcher and self-updater at once.
 * PlatformServices.Current holds the single instance, and its Launcher and SelfUpdate properties
 * return that same object. Starting the client first writes the user's settings into config.ini in
 * ClientDir, then passes the current server's host and port and the given number as arguments. A
 * self-update downloads and hash-checks the new launcher, writes it beside the running executable
 * with a .new suffix and starts it; CleanupLeftovers deletes that file later if it is still there.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MuLauncher.Core.Platform
{
    public interface IPlatform
    {
        string OS { get; }
        string PatchId { get; }
        IGameLauncher Launcher { get; }
        ISelfUpdater SelfUpdate { get; }
    }

    public interface IGameLauncher
    {
        Process Start(Config cfg, int number);
        void ApplySettings(Config cfg);
        void ApplyGraphics(Config cfg);
        bool CanWriteToClientDir(Config cfg);
        bool RestartElevated();
    }

    public interface ISelfUpdater
    {
        bool IsUpdateAvailable(Manifest manifest);
        bool DownloadAndRestart(Config cfg, Manifest manifest, Action<string> status, CancellationToken ct);
        void CleanupLeftovers(Config cfg);
    }

    public static class PlatformServices
    {
        /// <summary>
        /// Created once when the type initialises; DesktopPlatform holds no instance fields, so
        /// every caller shares one stateless object.
        /// </summary>
        public static readonly IPlatform Current = new DesktopPlatform();
    }

    /// <summary>Windows, Linux and macOS alike: the client is a process in ClientDir, its settings a key=value file beside it.</summary>
    public class DesktopPlatform : IPlatform, IGameLauncher, ISelfUpdater
    {
        public const string SettingsFile = "config.ini";

        public string OS
        {
            // Every system other than Windows and macOS falls through to linux.
            get { return OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux"; }
        }

        public string PatchId
        {
            // Reports the .NET runtime identifier of the running process, such as linux-x64.
            get { return RuntimeInformation.RuntimeIdentifier; }
        }

        public IGameLauncher Launcher { get { return this; } }
        public ISelfUpdater SelfUpdate { get { return this; } }

        public Process Start(Config cfg, int number)
        {
            string exe = Path.Combine(cfg.ClientDir, cfg.ClientExe);
            // Adds user and group execute bits to the file's existing mode so it can be started;
            // Windows has no Unix mode to set.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute);
            // Settings are written before the process starts, so the client sees the current
            // values when it launches.
            ApplySettings(cfg);
            ServerInfo srv = cfg.CurrentServer;
            // The client runs directly rather than through the shell, with ClientDir as its
            // working directory.
            ProcessStartInfo psi = new ProcessStartInfo(exe) { WorkingDirectory = cfg.ClientDir, UseShellExecute = false };
            // Each entry is added as a separate argument; for host srv, port 44405 and number 2
            // the client gets connect /usrv /p44405 /n2.
            foreach (string a in new[] { "connect", "/u" + srv.Host, "/p" + srv.Port, "/n" + number }) psi.ArgumentList.Add(a);
            Log.Info("starting " + exe + " " + string.Join(" ", psi.ArgumentList));
            return Process.Start(psi);
        }

        public void ApplySettings(Config cfg)
        {
            ClientLanguage lang = cfg.CurrentClientLang;
            // Keys and values alternate in one argument list; booleans go through Config.Bit, and
            // a missing client language writes an empty Language value.
            Write(cfg, "Resolution", cfg.UserResolution, "Windowed", Config.Bit(cfg.UserWindowed),
                "ColorDepth", cfg.UserColorDepth.ToString(), "Sound", Config.Bit(cfg.UserSound),
                "Music", Config.Bit(cfg.UserMusic), "Language", lang != null ? lang.Name : "");
        }

        public void ApplyGraphics(Config cfg)
        {
            // Writes only the Graphics key; every other line of config.ini stays as it is.
            Write(cfg, "Graphics", cfg.UserGraphics);
        }

        /// <summary>Sets the keys in the client's config.ini, keeping every other line.</summary>
        private static void Write(Config cfg, params string[] pairs)
        {
            string path = Path.Combine(cfg.ClientDir, SettingsFile);
            // A missing file starts as an empty list, so the first write creates config.ini
            // holding only the given keys.
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            // The array must hold key, value, key, value and so on; an odd length throws
            // IndexOutOfRangeException on the last key, before anything is written.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // Matches on the exact, case-sensitive prefix key=, and only the first match is
                // replaced: Sound= does not match SoundVolume=, and a line " Sound=1" with a
                // leading space is not found, so a new line is appended.
                int at = lines.FindIndex(l => l.StartsWith(pairs[i] + "="));
                if (at >= 0) lines[at] = pairs[i] + "=" + pairs[i + 1];
                else lines.Add(pairs[i] + "=" + pairs[i + 1]);
            }
            // A failure to create the directory or write the file is only logged, so Start still
            // launches the client with whatever config.ini already held.
            try
            {
                Directory.CreateDirectory(cfg.ClientDir);
                File.WriteAllLines(path, lines);
            }
            catch (Exception e) { Log.Warn("client settings not written: " + e.Message); }
        }

        /// <summary>
        /// Tests the permission by actually creating and deleting an empty .write-test file; any
        /// exception, including one from creating ClientDir, yields false.
        /// </summary>
        public bool CanWriteToClientDir(Config cfg)
        {
            try
            {
                Directory.CreateDirectory(cfg.ClientDir);
                string probe = Path.Combine(cfg.ClientDir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }

        public bool RestartElevated()
        {
            // Only Windows gets the runas verb; other systems return false straight away.
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                // Shell execution with runas asks Windows for raised rights, and a refused prompt
                // throws, which is logged and returns false. The current process keeps running;
                // ending it is left to the caller.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true, Verb = "runas" });
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("restart with raised rights: " + e.Message);
                return false;
            }
        }

        public bool IsUpdateAvailable(Manifest manifest)
        {
            // A missing or unparsable manifest version counts as no update; 1.4.0 against a
            // Config.Version of 1.3.9 gives true, while 1.3.9 or 1.3 gives false.
            return Version.TryParse(manifest.LauncherVersion ?? "", out Version v) && v > Version.Parse(Config.Version);
        }

        /// <summary>Downloads the new launcher beside this one, checks its hash and starts it to take this one's place.</summary>
        public bool DownloadAndRestart(Config cfg, Manifest manifest, Action<string> status, CancellationToken ct)
        {
            try
            {
                status(Lang.T("self_update", manifest.LauncherVersion));
                string self = Environment.ProcessPath, next = self + ".new";
                // LauncherUrl is resolved against PatchUrl by URI rules, so a relative path lands
                // under the patch site and an absolute URL is used as it stands; the call blocks
                // until the download completes or ct cancels it.
                byte[] data = Services.Http.GetByteArrayAsync(new Uri(new Uri(cfg.PatchUrl), manifest.LauncherUrl), ct).GetAwaiter().GetResult();
                // Both hashes are compared as lowercase hex; a missing manifest hash becomes an
                // empty string and never matches, and the throw skips the write and the start.
                if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(data)) != (manifest.LauncherSha256 ?? "").ToLowerInvariant())
                    throw new IOException("the new launcher's SHA-256 does not match the manifest");
                File.WriteAllBytes(next, data);
                // The new file takes the running launcher's mode bits, so it keeps its execute
                // permission.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(next, File.GetUnixFileMode(self));
                ProcessStartInfo psi = new ProcessStartInfo(next) { UseShellExecute = false };
                // The new launcher receives the path of the executable it is to replace; this
                // process keeps running and returns true.
                foreach (string a in new[] { "--apply-self-update", self, "0" }) psi.ArgumentList.Add(a);
                Process.Start(psi);
                Log.Info("self-update: launcher " + manifest.LauncherVersion + " started to replace " + Config.Version);
                return true;
            }
            catch (Exception e)
            {
                // A failure in the download, hash check, write or start is logged and returns
                // false; a .new file that was already written is left for CleanupLeftovers.
                Log.Error("self-update", e);
                return false;
            }
        }

        public void CleanupLeftovers(Config cfg)
        {
            // The same .new path that DownloadAndRestart writes, derived from this process's
            // executable.
            string left = Environment.ProcessPath + ".new";
            try
            {
                if (File.Exists(left)) { File.Delete(left); Log.Info("self-update: removed " + left); }
            }
            catch (Exception e) { Log.Warn("self-update leftover: " + e.Message); }
        }
    }
}

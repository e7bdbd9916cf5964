/*
 * Detects blacklisted programs and altered client files and turns each finding into a CheatProblem
 * that either blocks or is only reported. CheckBeforeLaunch runs the process scan and, when the
 * config asks for it, the protected-file check; Blocking and Warnings split the result and
 * Describe renders it as text. Strikes keeps a per-player count in a text file, and CheatReport
 * and LauncherAlive post JSON to the configured addresses in the background. IntegrityExit turns
 * known client exit codes into a reason text.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MuLauncher.Core
{
    public class CheatProblem
    {
        public enum Kind
        {
            Process,
            Module,
            ProtectedFile,
            MasterFile
        }

        public Kind Type;
        public string What;
        public bool Block;

        public override string ToString()
        {
            return Type + ": " + What + (Block ? "" : " (reported only)");
        }
    }

    /// <summary>The manifest's blacklist against the running processes, and its protected and master files against ClientDir.</summary>
    public static class AntiCheat
    {
        public static List<CheatProblem> CheckBeforeLaunch(Config cfg, Manifest manifest, CancellationToken ct)
        {
            List<CheatProblem> all = ScanProcesses(cfg, manifest);
            if (cfg.VerifyBeforeLaunch) all.AddRange(VerifyFiles(cfg, manifest, ct));
            return all;
        }

        public static List<CheatProblem> ScanProcesses(Config cfg, Manifest manifest)
        {
            var found = new List<CheatProblem>();
            if (manifest == null || manifest.Blacklist.Count == 0) return found;
            foreach (Process p in Process.GetProcesses())
            {
                // Each Process object is disposed after its check, also when continue skips the
                // module scan.
                using (p)
                {
                    Match(found, CheatProblem.Kind.Process, p.ProcessName, p.ProcessName, manifest);
                    if (!cfg.MemoryScan) continue;
                    try
                    {
                        // Module names are listed only when MemoryScan is on; a failure here still
                        // leaves the process's own name match recorded.
                        foreach (ProcessModule m in p.Modules)
                            Match(found, CheatProblem.Kind.Module, m.ModuleName, m.ModuleName + " (" + p.ProcessName + ")", manifest);
                    }
                    catch (Exception) { }   // processes of other users or already gone
                }
            }
            return found;
        }

        private static void Match(List<CheatProblem> found, CheatProblem.Kind kind, string name, string what, Manifest manifest)
        {
            string bare = Path.GetFileNameWithoutExtension(name);
            // Names compare without extension and case: entry "Cheat.exe" matches process "cheat"
            // and module "CHEAT.dll". Only the first matching entry decides Block, and each
            // matching process or module adds its own problem.
            BlacklistEntry hit = manifest.Blacklist.Find(b => Path.GetFileNameWithoutExtension(b.Name).Equals(bare, StringComparison.OrdinalIgnoreCase));
            if (hit != null) found.Add(new CheatProblem { Type = kind, What = what, Block = hit.Block });
        }

        /// <summary>The manifest's protected files against their SHA-256: a changed or missing one blocks.</summary>
        public static List<CheatProblem> VerifyFiles(Config cfg, Manifest manifest, CancellationToken ct)
        {
            // Only files flagged Protected are checked; a null manifest gives no problems.
            return Differ(cfg, manifest == null ? null : manifest.Files.FindAll(f => f.Protected), CheatProblem.Kind.ProtectedFile, ct);
        }

        public static List<CheatProblem> VerifyAgainstMaster(Config cfg, Manifest manifest, CancellationToken ct)
        {
            return Differ(cfg, manifest.Verify, CheatProblem.Kind.MasterFile, ct);
        }

        private static List<CheatProblem> Differ(Config cfg, List<ManifestFile> files, CheatProblem.Kind kind, CancellationToken ct)
        {
            var found = new List<CheatProblem>();
            // A null list checks nothing. Cancellation is tested before each file and throws
            // OperationCanceledException, dropping the findings so far.
            foreach (ManifestFile f in files ?? new List<ManifestFile>())
            {
                ct.ThrowIfCancellationRequested();
                string path = Updater.LocalPath(cfg, f.Path);
                // A missing file counts as changed without hashing; master-file differences never
                // block and are reported only.
                if (!File.Exists(path) || !Updater.HashIs(path, f.Sha256))
                    found.Add(new CheatProblem { Type = kind, What = f.Path, Block = kind == CheatProblem.Kind.ProtectedFile });
            }
            return found;
        }

        public static List<CheatProblem> Blocking(List<CheatProblem> list)
        {
            return list.FindAll(p => p.Block);
        }

        public static List<CheatProblem> Warnings(List<CheatProblem> list)
        {
            return list.FindAll(p => !p.Block);
        }

        public static string Describe(List<CheatProblem> list)
        {
            // Each line uses the text key "ac_" plus the lower-cased kind, such as
            // "ac_protectedfile", with What as argument 0; an unknown key shows as the key itself.
            return string.Join("\n", list.Select(p => Lang.T("ac_" + p.Type.ToString().ToLowerInvariant(), p.What)));
        }
    }

    /// <summary>Strikes against this player, one line each in DataDir/strikes.txt.</summary>
    public static class Strikes
    {
        private static string FileOf(Config cfg)
        {
            return Path.Combine(cfg.DataDir, "strikes.txt");
        }

        public static int Get(Config cfg)
        {
            // Counts non-empty lines, so a blank trailing line adds nothing; no file means 0
            // strikes.
            return File.Exists(FileOf(cfg)) ? File.ReadAllLines(FileOf(cfg)).Count(l => l.Length > 0) : 0;
        }

        public static void Add(Config cfg, string reason)
        {
            // Newlines in the reason become spaces so each strike stays on one line for Get to
            // count; the time is UTC in sortable form.
            File.AppendAllText(FileOf(cfg), DateTime.UtcNow.ToString("s") + "\t" + reason.Replace('\n', ' ') + Environment.NewLine);
            Log.Warn("strike added: " + reason);
        }
    }

    public static class CheatReport
    {
        public static void Send(Config cfg, string text, int strikes, bool blocked)
        {
            // Reports under the current server's name, which is empty when no server is
            // configured.
            Post(cfg.ReportUrl, new { server = cfg.CurrentServer.Name, version = Config.Version, text, strikes, blocked });
        }

        /// <summary>Posts the body as JSON in the background; nothing when the address is empty.</summary>
        internal static Task Post(string url, object body)
        {
            if (string.IsNullOrEmpty(url)) return Task.CompletedTask;
            return Task.Run(async () =>
            {
                // A failed request or a non-success status is logged, never thrown, so the
                // returned task completes without fault.
                try { (await Services.Http.PostAsync(url, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode(); }
                catch (Exception e) { Log.Warn("posting to " + url + ": " + e.Message); }
            });
        }
    }

    public static class LauncherAlive
    {
        public static void Beat(Config cfg, int aliveCount)
        {
            // Same background post as the report, carrying the client count the caller passes in.
            CheatReport.Post(cfg.AliveUrl, new { server = cfg.CurrentServer.Name, version = Config.Version, clients = aliveCount });
        }
    }

    /// <summary>The exit codes with which the MU client says its integrity broke.</summary>
    public static class IntegrityExit
    {
        public static string Describe(int exitCode)
        {
            // Any other code, 0 included, yields null: not an integrity exit.
            switch (exitCode)
            {
                case 201: return "integrity: main.exe modified";
                case 202: return "integrity: foreign module injected";
                case 203: return "integrity: speed hack";
                case 204: return "integrity: debugger attached";
                default: return null;
            }
        }
    }
}

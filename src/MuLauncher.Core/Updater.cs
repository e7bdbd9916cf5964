/*
 * Downloads the patch manifest and its signature, hands both with PatchKey to Manifest.Parse,
 * compares every listed file with the copy under ClientDir, and fetches the ones that differ.
 * FetchManifest feeds Check, whose UpdatePlan feeds Apply. LocalPath maps the manifest's
 * slash-separated paths onto ClientDir for both steps. Apply keeps one ProgressInfo for the whole
 * plan and raises Report with a copy of it at most about every 100 ms, plus once at the end.
 * GameStarter and IsGameRunning look only at ClientExe to say whether the client is installed or
 * running.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace MuLauncher.Core
{
    public enum LauncherState
    {
        Unknown,
        Checking,
        NeedClient,
        NeedUpdate,
        NotInstalled,
        Updating,
        Ready,
        Playing
    }

    /// <summary>
    /// Result of Check: the files to fetch, in manifest order, and the sum of their manifest sizes,
    /// which Apply uses as the denominator of overall progress.
    /// </summary>
    public class UpdatePlan
    {
        public Manifest Manifest;
        public List<ManifestFile> Download = new List<ManifestFile>();
        public long TotalBytes;
        /// <summary>
        /// False for an empty plan, so a client whose files all match needs no Apply.
        /// </summary>
        public bool NeedsUpdate { get { return Download.Count > 0; } }
    }

    public class ProgressInfo
    {
        /// <summary>
        /// Total and Files are fractions from 0 to 1, for the whole plan and for the current file;
        /// SpeedBps is bytes per second since Apply started.
        /// </summary>
        public double Total, Files, SpeedBps;
        public long TotalBytes, DoneBytes;
        public string Status = "", File = "";
    }

    public static class GameStarter
    {
        public static bool IsGameInstalled(Config cfg)
        {
            // Only the executable's existence is tested; other client files are not looked at.
            return File.Exists(Path.Combine(cfg.ClientDir, cfg.ClientExe));
        }
    }

    /// <summary>Fetches the signed manifest, plans which client files to download, and downloads them.</summary>
    public class Updater
    {
        private readonly Config _cfg;

        /// <summary>
        /// Raised on the thread running Apply, with a fresh ProgressInfo each time, so a handler
        /// may keep the object while Apply goes on changing its own.
        /// </summary>
        public event Action<ProgressInfo> Report;

        public Updater(Config cfg)
        {
            _cfg = cfg;
        }

        public Manifest FetchManifest(CancellationToken ct)
        {
            byte[] body;
            string sig;
            try
            {
                // Blocking wait on the shared client. Cancellation through ct passes through as
                // is, while a timeout (TaskCanceledException with ct not cancelled) becomes a
                // Download failure.
                body = Services.Http.GetByteArrayAsync(_cfg.PatchUrl, ct).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                throw new ManifestException(ManifestFailure.Download, "the manifest could not be downloaded: " + e.Message);
            }
            try
            {
                // The signature is fetched from the manifest URL plus ".sig". An HTTP failure here
                // is reported as a Signature failure, and other exceptions pass through unchanged.
                sig = Services.Http.GetStringAsync(_cfg.PatchUrl + ".sig", ct).GetAwaiter().GetResult();
            }
            catch (HttpRequestException e)
            {
                throw new ManifestException(ManifestFailure.Signature, "the manifest has no signature: " + e.Message);
            }
            // Parse receives the raw served bytes together with the signature text and the
            // configured key.
            Manifest m = Manifest.Parse(body, sig, _cfg.PatchKey);
            Log.Info("manifest: " + m.Files.Count + " files");
            return m;
        }

        /// <summary>A file is downloaded when it is missing or of another size; with fullHash also when its SHA-256 differs.</summary>
        public UpdatePlan Check(Manifest manifest, bool fullHash, CancellationToken ct)
        {
            UpdatePlan plan = new UpdatePlan { Manifest = manifest };
            foreach (ManifestFile f in manifest.Files)
            {
                // Checked for each file, because hashing large files can take a while.
                ct.ThrowIfCancellationRequested();
                string path = LocalPath(_cfg, f.Path);
                FileInfo fi = new FileInfo(path);
                // Size is compared first, so a missing or resized file is planned without being
                // read; the hash is computed only when fullHash is set and the size matches.
                // Example: a 1000-byte file rewritten with 1000 other bytes passes unless fullHash
                // is true.
                if (fi.Exists && fi.Length == f.Size && (!fullHash || HashIs(path, f.Sha256))) continue;
                plan.Download.Add(f);
                // Sums manifest sizes, not the bytes already on disk.
                plan.TotalBytes += f.Size;
            }
            Log.Info("check" + (fullHash ? " with hashes" : "") + ": " + plan.Download.Count + " of " + manifest.Files.Count + " to download");
            return plan;
        }

        /// <summary>Downloads each planned file to a .part file, checks its size and hash, then replaces the old one.</summary>
        public void Apply(UpdatePlan plan, CancellationToken ct)
        {
            // DoneBytes accumulates across all files, while got restarts at zero for each file.
            ProgressInfo p = new ProgressInfo { TotalBytes = plan.TotalBytes, Status = Lang.T("downloading") };
            Stopwatch clock = Stopwatch.StartNew();
            // Together with the check in the read loop, this limits Report to one call per 100 ms
            // of the stopwatch.
            long lastReport = 0;
            // One 80 KiB buffer is reused for every file.
            byte[] buf = new byte[81920];
            foreach (ManifestFile f in plan.Download)
            {
                // Data is written to a sibling .part file, so the existing file stays in place
                // until the new one has been verified.
                string dest = LocalPath(_cfg, f.Path), part = dest + ".part";
                // Creates folders that do not exist yet, such as Data on a fresh install.
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                p.File = f.Path;
                long got = 0;
                try
                {
                    // Each path segment is escaped separately, rejoined with slashes and resolved
                    // against PatchUrl. With PatchUrl .../manifest.json and path Data/Item.bmd,
                    // the request goes to .../Data/Item.bmd, because relative resolution replaces
                    // the last segment.
                    Uri url = new Uri(new Uri(_cfg.PatchUrl), string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString)));
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk in chunks instead of being buffered in memory first.
                    using (HttpResponseMessage resp = Services.Http.Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (Stream src = resp.Content.ReadAsStream(ct))
                        using (FileStream dst = File.Create(part))
                        {
                            int n;
                            while ((n = src.ReadAsync(buf, 0, buf.Length, ct).GetAwaiter().GetResult()) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                dst.Write(buf, 0, n);
                                got += n;
                                p.DoneBytes += n;
                                // If less than 100 ms have passed since the last report, reading
                                // continues without a report.
                                if (clock.ElapsedMilliseconds - lastReport < 100) continue;
                                lastReport = clock.ElapsedMilliseconds;
                                Progress(p, got, f.Size, clock);
                            }
                        }
                    }
                    // A byte count that differs from the manifest size fails before any hashing;
                    // otherwise the .part file's SHA-256 must match.
                    if (got != f.Size || !HashIs(part, f.Sha256))
                        throw new IOException(Lang.T("bad_hash", f.Path));
                    // Overwrite is true, so an existing older file is replaced by the move.
                    File.Move(part, dest, true);
                    Log.Info("updated " + f.Path);
                }
                catch
                {
                    // Any failure, cancellation included, removes the partial file and rethrows.
                    // The old file or its absence stays as it was, so the next Check plans it
                    // again.
                    File.Delete(part);
                    throw;
                }
            }
            p.Status = "";
            // The final report has Status cleared and Files at 1 (got 1 of size 1); Total is 1 as
            // well, because every file was verified against its size, and an empty plan has
            // TotalBytes 0.
            Progress(p, 1, 1, clock);
        }

        private void Progress(ProgressInfo p, long got, long size, Stopwatch clock)
        {
            // A size of 0 counts as complete; for example, 40000 of 400000 bytes gives 0.1.
            p.Files = size > 0 ? (double)got / size : 1;
            p.Total = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 1;
            // Elapsed time is clamped to at least 1 ms, so a report right at the start cannot
            // divide by zero.
            p.SpeedBps = p.DoneBytes / Math.Max(0.001, clock.Elapsed.TotalSeconds);
            if (Report != null) Report(new ProgressInfo
            {
                Total = p.Total, Files = p.Files, SpeedBps = p.SpeedBps, TotalBytes = p.TotalBytes,
                DoneBytes = p.DoneBytes, Status = p.Status, File = p.File
            });
        }

        /// <summary>A process named like the client's executable is running.</summary>
        public bool IsGameRunning()
        {
            // ProcessName normally carries no extension, so both "main.exe" and "main" are
            // compared, ignoring case.
            string exe = _cfg.ClientExe, bare = Path.GetFileNameWithoutExtension(exe);
            foreach (Process p in Process.GetProcesses())
            {
                // Every Process from GetProcesses is disposed, including the one that matched.
                using (p)
                {
                    if (p.ProcessName.Equals(exe, StringComparison.OrdinalIgnoreCase) || p.ProcessName.Equals(bare, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        public static string LocalPath(Config cfg, string path)
        {
            // Manifest paths use '/'; they are converted to the local separator and placed under
            // ClientDir.
            return Path.Combine(cfg.ClientDir, path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>The file's SHA-256 is the manifest's (hex, either case).</summary>
        public static bool HashIs(string path, string sha256)
        {
            // Sha256Of yields lowercase hex, so only the manifest's value needs lowering.
            return Sha256Of(path) == sha256.ToLowerInvariant();
        }

        public static string Sha256Of(string path)
        {
            // Hashes the file as a stream rather than loading it whole.
            using (FileStream s = File.OpenRead(path))
                return Convert.ToHexStringLower(SHA256.HashData(s));
        }
    }
}

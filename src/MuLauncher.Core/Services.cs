/*
 * Connects the launcher to the server's web presence and to Discord. It opens links with the
 * system's handler, reads the Discord widget's online count and the news feed, probes the game
 * server's TCP port, copies skin images into the data folder and sets Discord Rich Presence. All
 * HTTP goes through one shared HttpClient with a 30-second timeout, which the self-updater uses as
 * well. Network calls block on their tasks, and most failures are logged and turned into a neutral
 * result rather than an exception.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using DiscordRPC;

namespace MuLauncher.Core
{
    public class NewsItem
    {
        /// <summary>
        /// Date is sorted as plain text, so items order by time only when every date uses the same
        /// fixed-width, largest-unit-first format.
        /// </summary>
        public string Title, Date, Text;
    }

    /// <summary>The server's site: the browser, the news feed, the Discord widget, the game server's port.</summary>
    public static class Services
    {
        /// <summary>
        /// One client serves the whole process, including the self-updater and the skin downloads;
        /// the 30-second timeout applies to each request.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                // Shell execution hands the URL to the system's default handler for it.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                Log.Info("opened " + url);
            }
            catch (Exception e) { Log.Warn("could not open " + url + ": " + e.Message); }
        }

        /// <summary>The widget JSON's presence_count; -1 when it cannot be had.</summary>
        public static int FetchDiscordOnline(string widgetUrl)
        {
            if (string.IsNullOrEmpty(widgetUrl)) return -1;
            try
            {
                // A missing or non-integer presence_count throws, and that ends in -1, the same as
                // a network failure.
                using (JsonDocument doc = JsonDocument.Parse(Http.GetStringAsync(widgetUrl).GetAwaiter().GetResult()))
                    return doc.RootElement.GetProperty("presence_count").GetInt32();
            }
            catch (Exception e)
            {
                Log.Warn("discord widget: " + e.Message);
                return -1;
            }
        }

        /// <summary>The feed's items (a JSON array of title, date, text), newest first; empty when it cannot be had.</summary>
        public static List<NewsItem> FetchNews(string url, out int hash)
        {
            // hash is set before any early return, so an empty URL or a failure leaves it at 0.
            hash = 0;
            if (string.IsNullOrEmpty(url)) return new List<NewsItem>();
            try
            {
                string body = Http.GetStringAsync(url).GetAwaiter().GetResult();
                List<NewsItem> items = JsonSerializer.Deserialize<List<NewsItem>>(body, Manifest.Json) ?? new List<NewsItem>();
                // The hash covers the raw body, so any change in the text, even whitespace, gives
                // a different value; .NET randomises string hash codes per process, so the value
                // can be compared only within one run.
                hash = body.GetHashCode();
                // Ordinal order on the text means a Date of 9 comes before 10, and items with a
                // null Date come last.
                return items.OrderByDescending(i => i.Date, StringComparer.Ordinal).ToList();
            }
            catch (Exception e)
            {
                Log.Warn("news " + url + ": " + e.Message);
                return new List<NewsItem>();
            }
        }

        public static bool IsOnline(string host, int port, int timeoutMs)
        {
            try
            {
                // Waits at most timeoutMs for the connection; a timeout returns false, and a
                // refused connection or failed name lookup throws from Wait and is caught as
                // false.
                using (TcpClient c = new TcpClient())
                    return c.ConnectAsync(host, port).Wait(timeoutMs) && c.Connected;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Fetches the skin files named in launcher.ini from SkinUrl into DataDir/skin.</summary>
    public static class SkinCache
    {
        public static event Action Changed;

        /// <summary>
        /// Returns at once; the downloads run on a thread-pool task.
        /// </summary>
        public static void Start(Config cfg)
        {
            if (string.IsNullOrEmpty(cfg.SkinUrl)) return;
            Task.Run(() =>
            {
                bool changed = false;
                string dir = Path.Combine(cfg.DataDir, "skin");
                Directory.CreateDirectory(dir);
                // Backgrounds, Logo and BannerImage are merged into one list, with empty names
                // dropped and each duplicate fetched once.
                foreach (string file in cfg.Backgrounds.Concat(new[] { cfg.Logo, cfg.BannerImage }).Where(f => !string.IsNullOrEmpty(f)).Distinct())
                {
                    try
                    {
                        // The URL is SkinUrl with the file name appended directly, so SkinUrl
                        // needs its own trailing slash.
                        byte[] site = Services.Http.GetByteArrayAsync(cfg.SkinUrl + file).GetAwaiter().GetResult();
                        string path = Path.Combine(dir, file);
                        // The whole file is downloaded even when unchanged; comparing the bytes
                        // keeps an identical file from being rewritten or counted as a change.
                        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(site)) continue;
                        File.WriteAllBytes(path, site);
                        Log.Info("skin from the site: " + file);
                        changed = true;
                    }
                    catch (Exception e) { Log.Warn("skin " + file + ": " + e.Message); }
                }
                // Changed fires once, on the pool thread, and only if at least one file was
                // written.
                if (changed && Changed != null) Changed();
            });
        }
    }

    /// <summary>Discord Rich Presence: the server and whether the game runs, sent only when that changes.</summary>
    public static class DiscordPresence
    {
        private static DiscordRpcClient _client;
        /// <summary>
        /// The last presence text sent; empty means cleared or never set, so a first call with
        /// presence off sends nothing.
        /// </summary>
        private static string _shown = "";

        public static void Report(Config cfg, GameSession session)
        {
            string server = cfg.CurrentServer.Name, state = Lang.T(session.AliveCount > 0 ? "presence_playing" : "presence_launcher");
            // Presence is off when the user disabled it or no app id is set; otherwise the server
            // name and state are joined with a newline into one string for comparison.
            string want = !cfg.UserDiscordPresence || string.IsNullOrEmpty(cfg.DiscordAppId) ? "" : server + "\n" + state;
            // Calls that would repeat the presence already shown send nothing.
            if (want == _shown) return;
            // _shown is updated before the try, so after a throw the same state is not sent again
            // until the wanted state changes.
            _shown = want;
            try
            {
                if (want.Length == 0)
                {
                    if (_client != null) _client.ClearPresence();
                    return;
                }
                // The client is created on first need with that call's app id; a later change of
                // DiscordAppId takes effect only after Shutdown.
                if (_client == null)
                {
                    _client = new DiscordRpcClient(cfg.DiscordAppId);
                    _client.Initialize();
                }
                _client.SetPresence(new RichPresence { Details = server, State = state });
                Log.Info("discord presence: " + server + ", " + state);
            }
            catch (Exception e) { Log.Warn("discord presence: " + e.Message); }
        }

        public static void Shutdown()
        {
            if (_client == null) return;
            _client.Dispose();
            _client = null;
            // Resetting _shown lets the next Report create a new client and send its presence
            // again.
            _shown = "";
        }
    }
}

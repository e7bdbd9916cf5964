/*
 * Builds the launcher's settings from two key=value files: launcher.ini next to the executable,
 * then user.ini in the per-user data folder, whose keys replace the admin's whole entries. Load
 * reads every key through the typed helpers S, I, B, Col, L and Parts, with defaults where a key
 * is absent, and fills the public fields once. SaveUser writes only the player's fields back, so
 * the next Load lays them over launcher.ini again. The other members derive values from the loaded
 * fields: the chosen server and client language, the localized news address, the resolutions that
 * suit a screen and the path of a skin file.
 */
using System.Drawing;
using System.Globalization;
using System.Reflection;

namespace MuLauncher.Core
{
    public class NavItem
    {
        public string Key, Icon, Title, Url;
    }

    public class ServerInfo
    {
        public string Name, Host;
        public int Port;
        public bool Multi;
    }

    public class ClientLanguage
    {
        public string Name;
    }

    /// <summary>launcher.ini beside the program (the admin's file), with the player's user.ini from DataDir over it.</summary>
    public class Config
    {
        public static string Version
        {
            // The assembly version cut to three parts, e.g. 1.2.3 from 1.2.3.0.
            get { return typeof(Config).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Every key, case-insensitive, with all its values in file order; S takes the last, Parts
        /// takes all.
        /// </summary>
        private Dictionary<string, List<string>> _ini;

        public string ExeDir, DataDir, ClientDir, ResourceDir, ClientExe;
        public string Title, ArtTitle, ArtSubtitle, ArtText, Logo, BannerImage, BannerCaption, BannerUrl;
        public string DiscordInvite, DiscordWidget, DiscordAppId, SkinUrl, NewsUrl;
        public int Width, Height;
        public Color ColSidebar, ColSidebarHover, ColAccent, ColText, ColBottom, ColTextDark, ColBarTotal, ColBarFile;
        public List<NavItem> Nav = new List<NavItem>();
        public List<string> Backgrounds, Languages, Resolutions;
        public List<ServerInfo> Servers = new List<ServerInfo>();
        public List<ClientLanguage> ClientLanguages = new List<ClientLanguage>();

        public string UserServer, UserClientLang, UserLang, UserResolution, UserGraphics;
        public bool UserWindowed, UserSound, UserMusic, UserDiscordPresence;
        public int UserColorDepth;

        public string PatchUrl, PatchKey, FullClientUrl;
        public bool FullFromPatch, AutoDownload, FullHashCheck, SelfUpdate;

        public bool AntiCheatEnabled, VerifyBeforeLaunch, Watch, MemoryScan, CloseGameWithLauncher;
        public int WatchIntervalSec, WatchFileIntervalSec, StrikesToBan;
        public string WatchAction, ReportUrl, AliveUrl, AfterStart;

        public static Config Load()
        {
            return Load(AppContext.BaseDirectory);
        }

        public static Config Load(string exeDir)
        {
            Config c = new Config { ExeDir = Path.GetFullPath(exeDir) };
            // launcher.ini must exist in exeDir, as Read opens it without a check.
            c._ini = Read(Path.Combine(c.ExeDir, "launcher.ini"));
            string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create);
            // DataName is read before user.ini is merged, since user.ini lives inside the folder
            // it names; the player cannot move DataDir.
            c.DataDir = Path.Combine(data, c.S("DataName", "MuLauncher"));
            Directory.CreateDirectory(c.DataDir);
            string user = Path.Combine(c.DataDir, "user.ini");
            if (File.Exists(user))
                foreach (var kv in Read(user)) c._ini[kv.Key] = kv.Value;

            // Relative folders resolve against ExeDir, not the working directory; absolute ones
            // stay as given.
            c.ClientDir = Path.GetFullPath(Path.Combine(c.ExeDir, c.S("ClientDir", "client")));
            c.ResourceDir = Path.GetFullPath(Path.Combine(c.ExeDir, c.S("ResourceDir", "resources")));
            c.ClientExe = c.S("ClientExe", "main.exe");
            c.Title = c.S("Title", "MU Online");
            c.Width = c.I("Width", 960);
            c.Height = c.I("Height", 560);
            c.ArtTitle = c.S("ArtTitle", "");
            c.ArtSubtitle = c.S("ArtSubtitle", "");
            // A literal backslash-n in the ini becomes a line break.
            c.ArtText = c.S("ArtText", "").Replace("\\n", "\n");
            c.Logo = c.S("Logo", "logo.png");
            c.BannerImage = c.S("BannerImage", "banner.png");
            c.BannerCaption = c.S("BannerCaption", "");
            c.BannerUrl = c.S("BannerUrl", "");
            c.DiscordInvite = c.S("DiscordInvite", "");
            c.DiscordWidget = c.S("DiscordWidget", "");
            c.DiscordAppId = c.S("DiscordAppId", "");
            c.SkinUrl = c.S("SkinUrl", "");
            c.NewsUrl = c.S("NewsUrl", "");
            c.ColSidebar = c.Col("ColSidebar", "#1B1E29");
            c.ColSidebarHover = c.Col("ColSidebarHover", "#262A38");
            c.ColAccent = c.Col("ColAccent", "#FFC21A");
            c.ColText = c.Col("ColText", "#AEB4C6");
            c.ColBottom = c.Col("ColBottom", "#F2F3F7");
            c.ColTextDark = c.Col("ColTextDark", "#3A3F4E");
            c.ColBarTotal = c.Col("ColBarTotal", "#FFC21A");
            c.ColBarFile = c.Col("ColBarFile", "#5A8CFF");

            // Each Nav or Server line is split by '|' into at least four parts; a shorter line
            // throws FormatException naming the key, and extra parts are ignored.
            foreach (string[] p in c.Parts("Nav", 4))
                c.Nav.Add(new NavItem { Key = p[0], Icon = p[1], Title = p[2], Url = p[3] });
            foreach (string[] p in c.Parts("Server", 4))
                c.Servers.Add(new ServerInfo { Name = p[0], Host = p[1], Port = Num("Server", p[2]), Multi = p[3] == "1" });
            foreach (string name in c.L("ClientLanguages"))
                c.ClientLanguages.Add(new ClientLanguage { Name = name });
            c.Backgrounds = c.L("Backgrounds");
            c.Languages = c.L("Languages");
            c.Resolutions = c.L("Resolutions");

            c.UserServer = c.S("UserServer", "");
            c.UserClientLang = c.S("UserClientLang", "");
            c.UserLang = c.S("UserLang", "en");
            c.UserResolution = c.S("UserResolution", "1024x768");
            c.UserGraphics = c.S("UserGraphics", "Medium");
            c.UserWindowed = c.B("UserWindowed", true);
            c.UserSound = c.B("UserSound", true);
            c.UserMusic = c.B("UserMusic", true);
            c.UserDiscordPresence = c.B("UserDiscordPresence", true);
            c.UserColorDepth = c.I("UserColorDepth", 32);

            c.PatchUrl = c.S("PatchUrl", "");
            c.PatchKey = c.S("PatchKey", "");
            c.FullClientUrl = c.S("FullClientUrl", "");
            c.FullFromPatch = c.B("FullFromPatch", false);
            c.AutoDownload = c.B("AutoDownload", false);
            c.FullHashCheck = c.B("FullHashCheck", false);
            c.SelfUpdate = c.B("SelfUpdate", true);

            // The ini key is AntiCheat, not AntiCheatEnabled.
            c.AntiCheatEnabled = c.B("AntiCheat", true);
            c.VerifyBeforeLaunch = c.B("VerifyBeforeLaunch", true);
            c.Watch = c.B("Watch", true);
            c.WatchIntervalSec = c.I("WatchIntervalSec", 10);
            c.WatchFileIntervalSec = c.I("WatchFileIntervalSec", 60);
            c.MemoryScan = c.B("MemoryScan", false);
            c.WatchAction = c.S("WatchAction", "kill");
            c.StrikesToBan = c.I("StrikesToBan", 0);
            c.ReportUrl = c.S("ReportUrl", "");
            c.AliveUrl = c.S("AliveUrl", "");
            c.AfterStart = c.S("AfterStart", "minimize");
            c.CloseGameWithLauncher = c.B("CloseGameWithLauncher", false);
            return c;
        }

        /// <summary>The player's choices, written to user.ini in DataDir.</summary>
        public void SaveUser()
        {
            // Only the player's fields are written and the file is overwritten, so any other key
            // put into user.ini by hand is lost on save.
            string[] lines =
            {
                "UserServer=" + UserServer, "UserClientLang=" + UserClientLang, "UserLang=" + UserLang,
                "UserResolution=" + UserResolution, "UserGraphics=" + UserGraphics,
                "UserWindowed=" + Bit(UserWindowed), "UserSound=" + Bit(UserSound), "UserMusic=" + Bit(UserMusic),
                "UserDiscordPresence=" + Bit(UserDiscordPresence), "UserColorDepth=" + UserColorDepth
            };
            File.WriteAllLines(Path.Combine(DataDir, "user.ini"), lines);
            Log.Info("user settings saved");
        }

        public ServerInfo CurrentServer
        {
            // Falls back to the first server when the saved name is unknown, and to an empty
            // placeholder when none are configured, so callers never get null.
            get { return Servers.Find(s => s.Name == UserServer) ?? (Servers.Count > 0 ? Servers[0] : new ServerInfo { Name = "", Host = "" }); }
        }

        public ClientLanguage CurrentClientLang
        {
            // Unlike CurrentServer, this returns null when no client languages are configured.
            get { return ClientLanguages.Find(l => l.Name == UserClientLang) ?? (ClientLanguages.Count > 0 ? ClientLanguages[0] : null); }
        }

        public string NewsUrlLocalized
        {
            // {lang} becomes a two-letter code: UserLang "English" or "en" both give "en".
            get { return NewsUrl.Replace("{lang}", Lang.CodeOf(UserLang)); }
        }

        public bool Translocated
        {
            // True when ExeDir contains the /AppTranslocation/ segment that macOS uses for
            // translocated apps; only that path text is checked.
            get { return ExeDir.Contains("/AppTranslocation/"); }
        }

        /// <summary>The configured resolutions ("WxH") no larger than the screen, unless all, and no smaller than the minimum.</summary>
        public List<string> ResolutionsFor(bool all, int screenW, int screenH, int minW, int minH)
        {
            // Example: screen 1920x1080, minimum 800x600, all false: "2560x1440" and "640x480" are
            // dropped, "1280x720" is kept. With all true only the minimum applies.
            return Resolutions.FindAll(r =>
            {
                string[] wh = r.Split('x');
                int w = Num("Resolutions", wh[0]), h = Num("Resolutions", wh[1]);
                return (all || (w <= screenW && h <= screenH)) && w >= minW && h >= minH;
            });
        }

        /// <summary>The site's copy from SkinCache when there is one, else the shipped skin folder.</summary>
        public string SkinPath(string file)
        {
            if (string.IsNullOrEmpty(file)) return "";
            string cached = Path.Combine(DataDir, "skin", file);
            // A downloaded copy under DataDir/skin wins over the shipped one of the same name; an
            // empty name gives an empty path.
            return File.Exists(cached) ? cached : Path.Combine(ResourceDir, "skin", file);
        }

        public string PickBackground()
        {
            if (Backgrounds.Count == 0) return "";
            // A random configured background, resolved through SkinPath; none configured gives an
            // empty path.
            return SkinPath(Backgrounds[Random.Shared.Next(Backgrounds.Count)]);
        }

        private static Dictionary<string, List<string>> Read(string path)
        {
            var d = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                // Blank lines, lines starting with ';', '#' or '[' and lines without '=' are
                // skipped; section headers are ignored, so all keys share one namespace.
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[' || eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                // A repeated key keeps every value in order instead of replacing it.
                if (!d.ContainsKey(key)) d[key] = new List<string>();
                d[key].Add(line.Substring(eq + 1).Trim());
            }
            return d;
        }

        private string S(string key, string def)
        {
            // The last occurrence wins for single-valued keys.
            return _ini.TryGetValue(key, out var v) ? v[v.Count - 1] : def;
        }

        private int I(string key, int def)
        {
            string v = S(key, null);
            return v == null ? def : Num(key, v);
        }

        private bool B(string key, bool def)
        {
            string v = S(key, null);
            // Only "1" or "true" in any case gives true; any other value, such as "yes", is false,
            // not the default.
            return v == null ? def : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private Color Col(string key, string def)
        {
            string v = S(key, def).TrimStart('#');
            // Six hex digits get an opaque FF alpha in front; eight are read as ARGB. An invalid
            // value throws, so a bad colour stops Load.
            if (v.Length == 6) v = "FF" + v;
            if (!int.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int argb))
                throw new FormatException(key + ": '" + v + "' is not a colour");
            return Color.FromArgb(argb);
        }

        private List<string> L(string key)
        {
            // Comma-separated and trimmed, with empty items dropped; a missing key gives an empty
            // list, never null.
            return S(key, "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        private IEnumerable<string[]> Parts(string key, int count)
        {
            // Unlike S, this yields every occurrence of the key, one item per line.
            if (!_ini.TryGetValue(key, out var all)) yield break;
            foreach (string v in all)
            {
                string[] p = v.Split('|', StringSplitOptions.TrimEntries);
                if (p.Length < count) throw new FormatException(key + ": '" + v + "' needs " + count + " parts split by |");
                yield return p;
            }
        }

        private static int Num(string key, string v)
        {
            // Invariant culture, surrounding spaces allowed; anything else throws FormatException
            // with the key in its message.
            if (!int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                throw new FormatException(key + ": '" + v + "' is not a number");
            return n;
        }

        internal static string Bit(bool b)
        {
            // The 1/0 form that B reads back as true/false.
            return b ? "1" : "0";
        }
    }
}

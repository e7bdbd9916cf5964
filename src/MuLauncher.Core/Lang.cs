/*
 * Holds the launcher's translated texts and formats sizes, speeds and remaining times for display.
 * Use loads English first and then the chosen language over it, so a key missing from that
 * language still shows in English, and T looks texts up by key. Fmt does not depend on the texts.
 */
using System.Globalization;

namespace MuLauncher.Core
{
    /// <summary>The launcher's texts: lang/&lt;code&gt;.txt in ResourceDir, key=text lines, English under every other language.</summary>
    public static class Lang
    {
        private static Dictionary<string, string> _texts = new Dictionary<string, string>();

        public static void Use(string code, string resourceDir)
        {
            var texts = new Dictionary<string, string>();
            foreach (string c in new[] { "en", code }.Distinct())
            {
                string path = Path.Combine(resourceDir, "lang", c + ".txt");
                if (!File.Exists(path)) { Log.Warn("no language file " + path); continue; }
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    // Only lines with a key before '=' count, and ';' comments are skipped; a
                    // later file's value replaces English, and a literal backslash-n becomes a
                    // line break.
                    if (eq > 0 && line[0] != ';') texts[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                }
            }
            // The new table is swapped in whole, so a lookup sees either the old texts or the new
            // ones.
            _texts = texts;
        }

        public static string T(string key, params object[] args)
        {
            // A missing key shows as the key itself; without args the text is returned
            // unformatted, so braces in it need no escaping.
            if (!_texts.TryGetValue(key, out string s)) return key;
            return args.Length == 0 ? s : string.Format(CultureInfo.InvariantCulture, s, args);
        }

        /// <summary>A language's display name ("English", "Русский") or code to its two-letter code.</summary>
        public static string CodeOf(string nameOrCode)
        {
            string s = (nameOrCode ?? "").Trim();
            foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
            {
                if (ci.Name.Length > 0 && (s.Equals(ci.NativeName, StringComparison.OrdinalIgnoreCase) ||
                    s.Equals(ci.EnglishName, StringComparison.OrdinalIgnoreCase)))
                    return ci.TwoLetterISOLanguageName;
            }
            // Unmatched input is taken as a code and lower-cased; empty gives "en".
            return s.Length == 0 ? "en" : s.ToLowerInvariant();
        }
    }

    public static class Fmt
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

        public static string Size(long bytes)
        {
            double v = bytes;
            int u = 0;
            // Divides by 1024 up to TB: 1536 gives "1.5 KB", 500 gives "500 B".
            while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
            return v.ToString(u == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + Units[u];
        }

        public static string Speed(double bytesPerSec)
        {
            return Size((long)bytesPerSec) + "/s";
        }

        public static string Eta(long bytesLeft, double bytesPerSec)
        {
            TimeSpan t = TimeSpan.FromSeconds(Math.Ceiling(bytesLeft / Math.Max(1, bytesPerSec)));
            // At least one byte per second is assumed: 3725 seconds shows as "1:02:05", 65 as
            // "1:05".
            return t.TotalHours >= 1 ? (int)t.TotalHours + ":" + t.ToString("mm\\:ss") : t.ToString("m\\:ss");
        }
    }
}

/*
 * Appends timestamped lines to launcher.log and passes user-facing warnings on to an optional
 * handler. Log writes nothing until Init has set the file path.
 */
namespace MuLauncher.Core
{
    /// <summary>launcher.log in DataDir; called from worker threads too.</summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        private static string _path;

        public static void Init(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            _path = Path.Combine(dataDir, "launcher.log");
        }

        public static void Info(string s) { Write("INFO ", s); }
        public static void Warn(string s) { Write("WARN ", s); }
        public static void Error(string s) { Write("ERROR", s); }
        public static void Error(string s, Exception e) { Write("ERROR", s + ": " + e); }

        private static void Write(string level, string s)
        {
            if (_path == null) return;
            // The lock keeps lines from different threads whole; an IOException such as a locked
            // file drops the line instead of reaching the caller.
            lock (_lock)
            {
                try { File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + level + " " + s + Environment.NewLine); }
                catch (IOException) { }
            }
        }
    }

    public static class Notify
    {
        /// <summary>
        /// When null, Warn only logs.
        /// </summary>
        public static Action<string, string> Alert;

        public static void Warn(string title, string text)
        {
            Log.Warn(title + ": " + text);
            if (Alert != null) Alert(title, text);
        }
    }
}

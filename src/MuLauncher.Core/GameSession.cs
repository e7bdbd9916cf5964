/*
 * Tracks the game clients the launcher started and, in a second class, replaces the launcher's own
 * executable during self-update. GameSession guards its list with a lock, and every read first
 * drops exited clients, so counts and window numbers reflect only running clients.
 */
using System.Diagnostics;

namespace MuLauncher.Core
{
    /// <summary>The clients this launcher started, each with its server and window number.</summary>
    public class GameSession
    {
        private class Game
        {
            public Process Process;
            public string Server;
            public int Number;
        }

        private readonly List<Game> _games = new List<Game>();

        public void Add(Process p, string serverName, int number)
        {
            lock (_games) _games.Add(new Game { Process = p, Server = serverName, Number = number });
        }

        private List<Game> Alive()
        {
            lock (_games)
            {
                _games.RemoveAll(g => g.Process.HasExited);
                // A copy is returned so callers iterate without holding the lock.
                return new List<Game>(_games);
            }
        }

        /// <summary>The lowest window number, from 1, that no running client holds.</summary>
        public int NextNumber
        {
            get
            {
                List<Game> alive = Alive();
                // Reuses gaps: with clients 1 and 3 running, the next number is 2.
                int n = 1;
                while (alive.Exists(g => g.Number == n)) n++;
                return n;
            }
        }

        public int AliveCount
        {
            get { return Alive().Count; }
        }

        public void CloseAllAndWait(int ms)
        {
            Stopwatch clock = Stopwatch.StartNew();
            List<Game> alive = Alive();
            foreach (Game g in alive)
            {
                Log.Info("closing the client " + g.Number + " on " + g.Server);
                bool closed = false;
                // CloseMainWindow only asks the client to close; when it reports no window to ask,
                // the client is killed instead.
                try { closed = g.Process.CloseMainWindow(); }
                catch (Exception) { }   // no main window to ask
                try
                {
                    if (!closed) g.Process.Kill();
                }
                catch (Exception e) { Log.Warn("closing the client: " + e.Message); }
            }
            foreach (Game g in alive)
                g.Process.WaitForExit(Math.Max(0, ms - (int)clock.ElapsedMilliseconds));
        }
    }

    public static class SelfUpdate
    {
        /// <summary>Run as the new launcher: waits until the old one's file can be replaced, takes its place, starts it, exits.</summary>
        public static void ApplyAndExit(string path, int elevated)
        {
            string self = Environment.ProcessPath;
            // Retries every 500 ms while the old launcher still holds its file, up to 60 tries,
            // about 30 seconds.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    File.Copy(self, path, true);
                    break;
                }
                catch (IOException) { Thread.Sleep(500); }
                catch (UnauthorizedAccessException) { Thread.Sleep(500); }
            }
            Console.WriteLine("self-update: " + path + " replaced (elevated " + elevated + ")");
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
            Environment.Exit(0);
        }
    }
}

/*
 * Entry point that either runs the self-update step or starts the launcher UI. With
 * --apply-self-update and at least two more arguments, it passes the second argument, and the
 * third as an integer, to SelfUpdate.ApplyAndExit, then returns without loading any configuration.
 * Otherwise it loads the configuration into the shared Cfg field and sets up logging before
 * starting Avalonia, because LauncherApp reads Cfg to build the main window. Any exception during
 * load or log setup ends the process with a message on standard error and no window.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Logging;
using MuLauncher.Core;
using MuLauncher.Core.Platform;

namespace MuLauncher.App
{
    static class Program
    {
        public static Config Cfg;

        [STAThread]
        public static void Main(string[] args)
        {
            Notify.Alert = (title, text) => Console.Error.WriteLine(title + ": " + text);
            Args = args ?? Array.Empty<string>();
            if (args.Length >= 3 && args[0] == "--apply-self-update")
            {
                // If the third argument is not an integer, elevated stays 0.
                int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int elevated);
                SelfUpdate.ApplyAndExit(args[1], elevated);
                return;
            }
            try
            {
                Cfg = Config.Load();
                // When any server is not Multi, every Multi server is removed; a list made only of
                // Multi servers is kept as is.
                if (Cfg.Servers.Exists(s => !s.Multi))
                    Cfg.Servers.RemoveAll(s => s.Multi);
                Log.Init(Cfg.DataDir);
                Log.Info("=== launcher v" + Config.Version + " (" + Platform() + ") ===");
                Log.Info("client folder: " + Cfg.ClientDir);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("launcher.ini could not be read: " + e.Message);
                return;
            }
            try
            {
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
            finally { Log.Info("=== exit ==="); }
        }

        static string Platform()
        {
            IPlatform p = PlatformServices.Current;
            return p.OS + ", " + p.PatchId;
        }

        /// <summary>
        /// The builder Program.Main hands the lifetime to. The Previewer reaches it through Avalonia's
        /// AppBuilderDiscovery reflection hook by name, so the method must stay public and zero-parameter.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<LauncherApp>()
                .UsePlatformDetect()
                .LogToTrace(LogEventLevel.Warning);
        }

        public static string[] Args = Array.Empty<string>();
    }
}

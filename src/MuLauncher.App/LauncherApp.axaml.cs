/*
 * Loads the application's XAML, then, under the classic desktop lifetime, opens the main window
 * with the configuration that Program.Main has already put in Program.Cfg.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia;
using Avalonia.Markup.Xaml;
using MuLauncher.App.Views;

namespace MuLauncher.App
{
    public class LauncherApp : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
                d.MainWindow = new MainWindow(Program.Cfg);
            base.OnFrameworkInitializationCompleted();
        }
    }
}

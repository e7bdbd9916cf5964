/*
 * Checks configuration loading, saving of user settings, languages and window layout. Most tests
 * run on the headless UI session through Env.Ui. They load a launcher folder with Env.Load and
 * load it again after closing the window, to see what the next start reads. A few tests call
 * Config and Lang directly or run the built launcher as its own process. ClickNav uses reflection
 * on SidebarView's private _rects to click an entry where it is drawn.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using MuLauncher.App.Views;
using MuLauncher.Core;
using Xunit;

namespace MuLauncher.Tests
{
    public class ConfigTests
    {
        public static void ClickNav(MainWindow w, int index)
        {
            // A frame is rendered before the rectangles are read, so layout and drawing have run.
            w.CaptureRenderedFrame();
            SidebarView side = w.Find<SidebarView>();
            // Reflection on a private field: renaming _rects or changing its type breaks every
            // caller of ClickNav.
            Rect r = ((List<Rect>)typeof(SidebarView).GetField("_rects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(side))[index];
            // The rectangle's centre is in sidebar coordinates and is translated into window
            // coordinates for the mouse events.
            Point p = side.TranslatePoint(r.Center, w).Value;
            w.MouseMove(p);
            w.MouseDown(p, MouseButton.Left);
            w.MouseUp(p, MouseButton.Left);
        }

        [Fact]
        public void WindowOpensWithSidebarArtAndStart()
        {
            Env.Ui(() =>
            {
                // Nothing listens on the free port, so the manifest fetch fails; the wait expects
                // the state text to end with "reached.".
                Config cfg = Env.Cfg("PatchUrl=http://127.0.0.1:" + Env.FreePort() + "/manifest.json");
                MainWindow w = Env.Window(cfg);
                Assert.Equal(6, cfg.Nav.Count);
                Assert.Equal("Season 6 Episode 3", w.Find<ArtView>().ArtTitle);
                Assert.True(w.Find<SidebarView>().Bounds.Width >= 170);
                Assert.Equal("START", w.StartText());
                // StateText is private, so it is invoked through reflection.
                Assert.True(Env.Until(() => typeof(MainWindow).GetMethod("StateText", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null).ToString().EndsWith("reached.")));
                w.Close();
            });
        }

        [Fact]
        public void UnreadableIniStopsTheStart()
        {
            string dir = Env.Temp();
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(dir, "launcher.ini"), "Width=wide\n");
            // Copies the build output into a fresh folder whose launcher.ini has a non-numeric
            // Width, runs it with dotnet, and expects the read error at the start of the output.
            Assert.StartsWith("launcher.ini could not be read: Width: 'wide' is not a number", Env.Run("dotnet", Path.Combine(dir, "MuLauncher.dll")));
        }

        [Fact]
        public void SettingsCardSavesOnOkAndDiscardsOnCancelAndEscape()
        {
            Env.Ui(() =>
            {
                string dir = Env.Temp();
                MainWindow w = Env.Window(Env.Load(dir), "--settings");
                SettingsView card = w.Find<SettingsView>();
                Assert.True(card.IsVisible);
                List<CheckBox> boxes = card.GetVisualDescendants().OfType<CheckBox>().ToList();
                List<ComboBox> combos = card.GetVisualDescendants().OfType<ComboBox>().ToList();
                boxes[0].IsChecked = false;
                // First round: the first box is unchecked and the third combo set to High, then OK
                // saves both.
                combos[2].SelectedItem = "High";
                card.Close(true);
                Assert.False(card.IsVisible);

                // Sidebar entry 5 reopens the card.
                ClickNav(w, 5);
                Assert.True(card.IsVisible);
                boxes[1].IsChecked = false;
                // Changes to the second box are made twice, then dropped once by Cancel and once
                // by Escape, so UserSound stays true after reloading.
                card.Close(false);
                ClickNav(w, 5);
                boxes[1].IsChecked = false;
                w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
                Assert.False(card.IsVisible);
                w.Close();

                // Loading the same folder again reads what the card saved.
                Config next = Env.Load(dir);
                Assert.False(next.UserWindowed);
                Assert.Equal("High", next.UserGraphics);
                Assert.True(next.UserSound);
            });
        }

        [Fact]
        public void OtherLauncherLanguageRelabelsWindowAndCard()
        {
            Env.Ui(() =>
            {
                string dir = Env.Temp();
                MainWindow w = Env.Window(Env.Load(dir), "--settings");
                SettingsView card = w.Find<SettingsView>();
                // The first combo on the card is the launcher language; after OK, both the start
                // button and the reopened card use the new language.
                card.GetVisualDescendants().OfType<ComboBox>().First().SelectedItem = "Русский";
                card.Close(true);
                Assert.Equal("ИГРАТЬ", w.StartText());
                card.Open();
                Assert.Contains(card.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Разрешение");
                w.Close();
                // Saved as the code "ru", not as the display name.
                Assert.Equal("ru", Env.Load(dir).UserLang);
            });
        }

        [Fact]
        public void ServerAndClientLanguagePickersSaveTheChoice()
        {
            Env.Ui(() =>
            {
                string dir = Env.Temp();
                MainWindow w = Env.Window(Env.Load(dir));
                BottomView bottom = w.Find<BottomView>();
                bottom.CmbServer.SelectedItem = "Lorencia";
                bottom.CmbLang.SelectedItem = "Русский";
                // Both picks are made without any OK; closing the window is enough for them to be
                // saved by name.
                w.Close();
                Config next = Env.Load(dir);
                Assert.Equal("Lorencia", next.CurrentServer.Name);
                Assert.Equal("Русский", next.CurrentClientLang.Name);
            });
        }

        [Fact]
        public void TranslocatedStartKeepsItsWarningOnTheStatusLine()
        {
            Env.Ui(() =>
            {
                // A folder path containing AppTranslocation triggers the move warning. The wait
                // until _online is no longer 0 lets the online check finish first, and _status
                // must still hold the warning afterwards.
                MainWindow w = Env.Window(Env.Load(Directory.CreateDirectory(Env.Temp() + "/AppTranslocation/x").FullName));
                Func<string, object> field = n => typeof(BottomView).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Find<BottomView>());
                Assert.True(Env.Until(() => !field("_online").Equals(0)));
                Assert.Equal("Move the launcher to another folder and start it again", field("_status"));
                w.Close();
            });
        }

        [Fact]
        public void ArtPanelButtonsMinimizeAndClose()
        {
            Env.Ui(() =>
            {
                MainWindow w = Env.Window(Env.Cfg());
                ArtView art = w.Find<ArtView>();
                // The minimize button is expected 59 px in from the art panel's right edge at y
                // 25, and the close button 32 px further right.
                Point min = art.TranslatePoint(new Point(art.Bounds.Width - 59, 25), w).Value;
                w.MouseDown(min, MouseButton.Left);
                Assert.Equal(WindowState.Minimized, w.WindowState);
                bool closed = false;
                w.Closed += (s, e) => closed = true;
                w.MouseDown(new Point(min.X + 32, min.Y), MouseButton.Left);
                Assert.True(closed);
            });
        }

        [Fact]
        public void UserFileWinsOverIniDefaultsAndServerFallsBackToTheFirst()
        {
            string dir = Env.Temp();
            // The extra ini line sets the default; a value saved later in the user file wins over
            // it.
            Config cfg = Env.Load(dir, "UserGraphics=Low");
            Assert.Equal("Low", cfg.UserGraphics);
            Assert.Equal("Galvivan", cfg.CurrentServer.Name);
            cfg.UserGraphics = "High";
            // A saved server name that no longer exists falls back to the first server in the
            // list.
            cfg.UserServer = "gone";
            cfg.SaveUser();
            Config next = Env.Load(dir);
            Assert.Equal("High", next.UserGraphics);
            Assert.Equal("Galvivan", next.CurrentServer.Name);
            next.Servers.Clear();
            // With no servers, CurrentServer is still returned, with port 0.
            Assert.Equal(0, next.CurrentServer.Port);
        }

        [Fact]
        public void ResolutionsFitTheScreen()
        {
            Config cfg = Env.Cfg();
            // With false and a 1280x1024 screen, only 800x600, 1024x768 and 1280x1024 are offered.
            Assert.Equal(new[] { "800x600", "1024x768", "1280x1024" }, cfg.ResolutionsFor(false, 1280, 1024, 0, 0));
            Assert.Equal(5, cfg.ResolutionsFor(true, 640, 480, 0, 0).Count);
            Assert.Equal(new[] { "1600x900", "1920x1080" }, cfg.ResolutionsFor(true, 0, 0, 1600, 0));
        }

        [Fact]
        public void LangFallsBackToEnglishAndToTheKey()
        {
            Config cfg = Env.Cfg();
            Assert.Equal("ru", Lang.CodeOf("Русский"));
            Assert.Equal("en", Lang.CodeOf("English"));
            Assert.Equal("ru", Lang.CodeOf("ru"));
            // An unknown language falls back to English text, and an unknown key comes back as the
            // key itself.
            Lang.Use("xx", cfg.ResourceDir);
            Assert.Equal("START", Lang.T("start"));
            Assert.Equal("no_such_key", Lang.T("no_such_key"));
            Lang.Use("ru", cfg.ResourceDir);
            // Arguments are formatted into the translated text.
            Assert.Equal("В сети: 7", Lang.T("discord_online", 7));
        }

        [Fact]
        public void EveryShippedLanguageHasEveryKey()
        {
            string lang = Path.Combine(AppContext.BaseDirectory, "resources", "lang");
            // A key is the text before the first '='; lines starting with ';' are skipped.
            // Assert.Equal compares the sequences in order, so both files must list their keys in
            // the same order.
            Func<string, IEnumerable<string>> keys = f => File.ReadAllLines(Path.Combine(lang, f)).Where(l => !l.StartsWith(";")).Select(l => l.Split('=')[0]);
            Assert.Equal(keys("en.txt"), keys("ru.txt"));
        }
    }
}

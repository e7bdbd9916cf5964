/*
 * Shows a settings card over the window, kept hidden until Open fills its controls from the shared
 * Config. The constructor creates the controls and wires the three buttons, and Card lays them out
 * with Row, Pair and Sep. Open has to run each time the panel is shown, because it refreshes every
 * text, list, selection and check state from _cfg. Close(save) either drops the edits or writes
 * them back to the Config, saves it and applies it through the platform launcher. It then hides
 * the panel and raises LanguageChanged (only when the language code changed) and then Closed.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using MuLauncher.Core;
using MuLauncher.Core.Platform;

namespace MuLauncher.App.Views
{
    public class SettingsView : Border
    {
        private static readonly Color CardBg = Skin.C(255, 38, 42, 56);
        private static readonly Color CardBorder = Skin.C(255, 58, 64, 84);
        private static readonly Color LabelCol = Skin.C(255, 222, 226, 238);
        private static readonly Color HintCol = Skin.C(255, 122, 129, 148);

        private readonly Config _cfg;
        private readonly ComboBox _lang;
        private readonly ComboBox _res;
        private readonly CheckBox _windowed;
        private readonly RadioButton _c16, _c32;
        private readonly CheckBox _sfx, _music;
        private readonly ComboBox _gfx;
        private readonly CheckBox _discord;
        private readonly Button _cancel, _ok, _repair;
        private readonly TextBlock _title;
        /// <summary>
        /// Collects every label and hint that Row creates, each carrying its translation key in
        /// Tag, so that Open can rewrite all their texts after a language change.
        /// </summary>
        private readonly List<TextBlock> _labels = new List<TextBlock>();

        public event Action Closed;
        public event Action RepairRequested;
        public event Action LanguageChanged;

        public SettingsView(Config cfg)
        {
            _cfg = cfg;
            // Starts hidden; only Open makes it visible. The partly transparent background dims
            // whatever lies behind the centred card.
            IsVisible = false;
            Background = Skin.B(190, 10, 11, 16);

            _lang = new ComboBox();
            _res = new ComboBox();
            _windowed = new CheckBox();
            // Both options share GroupName "depth", so checking one clears the other.
            _c16 = new RadioButton { Content = "16 bit", GroupName = "depth" };
            _c32 = new RadioButton { Content = "32 bit", GroupName = "depth" };
            _sfx = new CheckBox();
            _music = new CheckBox();
            _gfx = new ComboBox();
            _discord = new CheckBox();
            _cancel = new Button();
            _ok = new Button();
            _repair = new Button();

            foreach (ComboBox c in new[] { _lang, _res, _gfx })
            {
                c.Classes.Add("flat");
                c.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            foreach (ContentControl t in new ContentControl[] { _windowed, _c16, _c32, _sfx, _music, _discord })
                t.Foreground = new SolidColorBrush(LabelCol);

            _cancel.Classes.Add("ghost");
            _ok.Classes.Add("play");
            _repair.Classes.Add("link");
            _cancel.Click += delegate { Close(false); };
            _ok.Click += delegate { Close(true); };
            // Repair saves the current choices before RepairRequested is raised, so the repair
            // sees them; because Close runs first, Closed fires before RepairRequested.
            _repair.Click += delegate { Close(true); if (RepairRequested != null) RepairRequested(); };

            _title = new TextBlock();
            // _title must exist before Card runs, since Card styles it and adds it to the body.
            Child = Card();
        }

        private Control Card()
        {
            _title.FontSize = 11.5;
            _title.FontWeight = FontWeight.SemiBold;
            _title.Foreground = Skin.B(255, 228, 232, 244);
            _title.HorizontalAlignment = HorizontalAlignment.Center;
            _title.Margin = new Thickness(0, 0, 0, 16);

            StackPanel body = new StackPanel { Spacing = 14 };
            body.Children.Add(_title);
            body.Children.Add(Sep());

            // Rows receive translation keys rather than text; the text is assigned later, in Open.
            body.Children.Add(Row("launcher_lang", null, _lang));
            body.Children.Add(Row("resolution", null, _res));
            body.Children.Add(Row("window_mode", null, _windowed));
            body.Children.Add(Row("color_depth", "color_depth_hint", Pair(_c16, _c32)));
            body.Children.Add(Row("sounds", "sounds_hint", Pair(_sfx, _music)));
            body.Children.Add(Row("graphics", null, _gfx));
            body.Children.Add(Row("discord_presence", null, _discord));

            body.Children.Add(Sep());
            // The star column between them pushes Cancel and OK to the right edge and leaves
            // Repair on the left.
            Grid btns = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            Grid.SetColumn(_repair, 0);
            Grid.SetColumn(_cancel, 2);
            Grid.SetColumn(_ok, 3);
            _cancel.Margin = new Thickness(0, 0, 10, 0);
            _cancel.MinWidth = 110;
            _ok.MinWidth = 110;
            _cancel.Height = 38;
            _ok.Height = 38;
            _repair.VerticalAlignment = VerticalAlignment.Center;
            btns.Children.Add(_repair);
            btns.Children.Add(_cancel);
            btns.Children.Add(_ok);
            body.Children.Add(btns);

            return new Border
            {
                Background = new SolidColorBrush(CardBg),
                BorderBrush = new SolidColorBrush(CardBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(28, 22, 28, 20),
                Width = 480,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = body
            };
        }

        private Control Sep()
        {
            return new Border { Height = 1, Background = Skin.B(255, 54, 60, 78) };
        }

        private Control Pair(Control left, Control right)
        {
            StackPanel p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
            p.Children.Add(left);
            p.Children.Add(right);
            return p;
        }

        /// <summary>
        /// Builds a two-column row with the label on the left and the field in a fixed 230-wide
        /// column. When a hint key is given, it returns a vertical stack of that row and a smaller
        /// wrapping hint line instead of the bare grid.
        /// </summary>
        private Control Row(string labelKey, string hintKey, Control field)
        {
            TextBlock label = new TextBlock
            {
                FontSize = 10.5,
                Foreground = new SolidColorBrush(LabelCol),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = labelKey
            };
            _labels.Add(label);

            Grid row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,230") };
            Grid.SetColumn(label, 0);
            Grid.SetColumn(field, 1);
            row.Children.Add(label);
            row.Children.Add(field);

            // With no hint the grid itself is returned, so only the label is registered in
            // _labels.
            if (string.IsNullOrEmpty(hintKey)) return row;

            TextBlock hint = new TextBlock
            {
                FontSize = 8.5,
                Foreground = new SolidColorBrush(HintCol),
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Tag = hintKey
            };
            _labels.Add(hint);
            StackPanel sp = new StackPanel();
            sp.Children.Add(row);
            sp.Children.Add(hint);
            return sp;
        }

        public void Open()
        {
            // The title is passed through Spaced, which puts a space between its letters.
            _title.Text = Spaced(Lang.T("settings_title"));
            _cancel.Content = Lang.T("cancel").ToUpperInvariant();
            _ok.Content = Lang.T("ok").ToUpperInvariant();
            _repair.Content = Lang.T("repair");
            _sfx.Content = Lang.T("effects");
            _music.Content = Lang.T("music");
            // Each label's Tag key is passed to Lang.T on every Open, so the texts follow a
            // language switch without rebuilding the card.
            foreach (TextBlock tb in _labels)
                tb.Text = Lang.T((string)tb.Tag);

            _lang.ItemsSource = new List<string>(_cfg.Languages);
            // Index 0 is the default; the loop switches to the first entry whose Lang.CodeOf
            // matches that of UserLang, so entries are compared by code and not by display string.
            _lang.SelectedIndex = 0;
            for (int i = 0; i < _cfg.Languages.Count; i++)
                if (Lang.CodeOf(_cfg.Languages[i]) == Lang.CodeOf(_cfg.UserLang)) { _lang.SelectedIndex = i; break; }

            Tuple<int, int> screen = ScreenSize();
            // Resolutions are offered for the working area of the current screen, or for 1920x1080
            // when ScreenSize falls back.
            List<string> res = _cfg.ResolutionsFor(false, screen.Item1, screen.Item2, 0, 0);
            _res.ItemsSource = res;
            _res.SelectedItem = _cfg.UserResolution;
            // If the saved resolution is not in the list, the last entry is selected instead.
            if (_res.SelectedIndex < 0 && res.Count > 0) _res.SelectedIndex = res.Count - 1;

            _gfx.ItemsSource = new List<string>() { "Low", "Medium", "High" };
            _gfx.SelectedItem = _cfg.UserGraphics;
            // A saved graphics value other than the three listed falls back to index 1, "Medium".
            if (_gfx.SelectedIndex < 0) _gfx.SelectedIndex = 1;

            _windowed.IsChecked = _cfg.UserWindowed;
            // Any depth other than 16 shows as 32 bit, so exactly one of the two radios is
            // checked.
            _c16.IsChecked = _cfg.UserColorDepth == 16;
            _c32.IsChecked = _cfg.UserColorDepth != 16;
            _sfx.IsChecked = _cfg.UserSound;
            _music.IsChecked = _cfg.UserMusic;
            _discord.IsChecked = _cfg.UserDiscordPresence;
            IsVisible = true;
        }

        /// <summary>
        /// Reads the working area of the screen showing the hosting Window. It returns 1920x1080
        /// when the view is not yet inside a Window, when no screen is found, or when the lookup
        /// throws.
        /// </summary>
        private Tuple<int, int> ScreenSize()
        {
            try
            {
                Window w = TopLevel.GetTopLevel(this) as Window;
                Screen s = w != null ? w.Screens.ScreenFromWindow(w) : null;
                if (s != null) return Tuple.Create(s.WorkingArea.Width, s.WorkingArea.Height);
            }
            catch { }
            return Tuple.Create(1920, 1080);
        }

        public void Close(bool save)
        {
            bool langChanged = false;
            if (save)
            {
                // A null selection leaves the previous config value untouched.
                if (_res.SelectedItem != null) _cfg.UserResolution = _res.SelectedItem.ToString();
                _cfg.UserWindowed = _windowed.IsChecked == true;
                // The depth is saved as 32 whenever 16 bit is not checked.
                _cfg.UserColorDepth = _c16.IsChecked == true ? 16 : 32;
                _cfg.UserSound = _sfx.IsChecked == true;
                _cfg.UserMusic = _music.IsChecked == true;
                _cfg.UserDiscordPresence = _discord.IsChecked == true;
                if (_gfx.SelectedItem != null) _cfg.UserGraphics = _gfx.SelectedItem.ToString();
                if (_lang.SelectedItem != null)
                {
                    // UserLang is stored as a code. Comparing codes means that choosing the same
                    // language under a different display string does not raise LanguageChanged.
                    string c = Lang.CodeOf(_lang.SelectedItem.ToString());
                    langChanged = c != Lang.CodeOf(_cfg.UserLang);
                    _cfg.UserLang = c;
                }
                // The settings are saved to disk first, and then the launcher applies the general
                // settings followed by the graphics settings.
                _cfg.SaveUser();
                IGameLauncher launcher = PlatformServices.Current.Launcher;
                launcher.ApplySettings(_cfg);
                launcher.ApplyGraphics(_cfg);
            }
            // The panel is hidden before either event fires, so handlers already see it closed.
            // LanguageChanged is raised before Closed.
            IsVisible = false;
            if (langChanged && LanguageChanged != null) LanguageChanged();
            if (Closed != null) Closed();
        }

        /// <summary>
        /// Joins the characters with single spaces, so "Settings" becomes "S e t t i n g s". A null
        /// input yields an empty string.
        /// </summary>
        private static string Spaced(string s) { return string.Join(" ", (s ?? "").ToCharArray()); }
    }
}

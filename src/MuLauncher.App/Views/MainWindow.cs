/*
 * Runs the launcher's main window: it builds the sidebar, art, bottom bar and settings overlay,
 * then drives a LauncherState machine through checking, updating, launching and watching the game.
 * Slow work (manifest fetch, file check, update, pings, site data) runs on Task.Run and hands
 * results back through Dispatcher.UIThread.Post. Updater progress is stored in _last with the
 * _dirty flag and drawn by a 100 ms UI timer. After a launch, a watch timer rescans processes and
 * files and an alive timer reports the running client count. The constructor wires events, and
 * OnOpened starts the timers and the first check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using MuLauncher.Core;
using MuLauncher.Core.Platform;

namespace MuLauncher.App.Views
{
    /// <summary>
    /// Owns all launcher state. Every field except _last and _dirty is meant to be changed on the
    /// UI thread, and background tasks post back to it.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly Config _cfg;
        private readonly Updater _updater;
        private readonly SidebarView _sidebar;
        private readonly ArtView _art;
        private readonly BottomView _bottom;
        private readonly SettingsView _settings;
        /// <summary>
        /// Tracks the launched client processes. Its AliveCount decides when the watch stops, what
        /// the alive beat reports and whether closing waits for the game.
        /// </summary>
        private readonly GameSession _session = new GameSession();

        /// <summary>
        /// Replaced by each StartWork and RunUpdate. The Updating case of OnStart and OnClosing
        /// cancel whichever source is current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Written by the check task off the UI thread, then read by the UI thread for anti-cheat
        /// and status texts.
        /// </summary>
        private Manifest _manifest;
        private UpdatePlan _plan;
        private LauncherState _state;
        /// <summary>
        /// Replaced by the updater's Report handler, possibly from a worker thread. UiTick reads it
        /// only after _dirty is set.
        /// </summary>
        private ProgressInfo _last = new ProgressInfo();
        private DispatcherTimer _uiTimer;
        private DispatcherTimer _watchTimer;
        private DispatcherTimer _aliveTimer;
        /// <summary>
        /// Volatile because background code sets it while UiTick clears it on the UI thread.
        /// </summary>
        private volatile bool _dirty;
        /// <summary>
        /// MinValue makes the first PingServer call run at once. Resetting it to MinValue after a
        /// server change forces a fresh ping.
        /// </summary>
        private DateTime _lastPing = DateTime.MinValue;
        private DateTime _lastFileWatch = DateTime.MinValue;
        private bool _serverOnline;
        /// <summary>
        /// True while FillCombos sets items and selection, so the SelectionChanged handlers don't
        /// save those programmatic changes as the user's choice.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Holds a Lang key rather than display text. StateText translates it, so the failure
        /// reason stays visible after later redraws.
        /// </summary>
        private string _failure;

        public MainWindow(Config cfg)
        {
            _cfg = cfg;
            _updater = new Updater(cfg);
            // Loaded before any view is built so their first texts already use the chosen
            // language.
            Lang.Use(Lang.CodeOf(cfg.UserLang), cfg.ResourceDir);

            Title = cfg.Title;
            Width = cfg.Width;
            Height = cfg.Height;
            CanResize = false;
            WindowDecorations = WindowDecorations.None;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Skin.B(cfg.ColSidebar);
            TransparencyLevelHint = new[] { WindowTransparencyLevel.None };

            // Sidebar width is a quarter of the window, clamped to 170–230. For example, 800 gives
            // 200, 1200 gives 300 and is capped at 230, and 600 gives 150 and is raised to 170.
            double sideW = Math.Max(170, Math.Min(230, cfg.Width / 4.0));

            _sidebar = new SidebarView(cfg) { Width = sideW };
            _art = new ArtView(cfg);
            _bottom = new BottomView(cfg) { Height = 110 };
            _settings = new SettingsView(cfg);

            // The art row takes the rest of the height; the bottom row is fixed at 110, matching
            // BottomView's height.
            var right = new Grid { RowDefinitions = new RowDefinitions("*,110") };
            Grid.SetRow(_art, 0);
            Grid.SetRow(_bottom, 1);
            right.Children.Add(_art);
            right.Children.Add(_bottom);

            var main = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetColumn(_sidebar, 0);
            Grid.SetColumn(right, 1);
            main.Children.Add(_sidebar);
            main.Children.Add(right);

            // Both children sit in one cell, and _settings is added second, so it draws over the
            // main layout when visible.
            var root = new Grid();
            root.Children.Add(main);
            root.Children.Add(_settings);
            Content = root;

            _art.MinimizeClicked += () => WindowState = WindowState.Minimized;
            _art.CloseClicked += () => Close();
            _art.DragStart += BeginDrag;

            _sidebar.ItemClicked += OnNav;
            // A configured banner URL takes precedence over the Discord invite.
            _sidebar.DiscordClicked += () => Services.OpenUrl(
                !string.IsNullOrEmpty(cfg.BannerUrl) ? cfg.BannerUrl : cfg.DiscordInvite);

            _bottom.BtnStart.Click += (s, e) => OnStart();
            // Saves the chosen server, clears _lastPing so the next UiTick pings the new host, and
            // reapplies the button state.
            _bottom.CmbServer.SelectionChanged += (s, e) =>
            {
                if (_filling || _bottom.CmbServer.SelectedItem == null) return;
                string name = _bottom.CmbServer.SelectedItem.ToString();
                _cfg.UserServer = name;
                _cfg.SaveUser();
                _lastPing = DateTime.MinValue;
                ApplyState();
            };
            _bottom.CmbLang.SelectionChanged += (s, e) =>
            {
                if (_filling || _bottom.CmbLang.SelectedItem == null) return;
                _cfg.UserClientLang = _bottom.CmbLang.SelectedItem.ToString();
                _cfg.SaveUser();
            };

            // Reloads the string table and repaints, since the views draw their texts themselves.
            _settings.LanguageChanged += () =>
            {
                Lang.Use(Lang.CodeOf(_cfg.UserLang), _cfg.ResourceDir);
                ApplyState();
                InvalidateAll();
            };
            // A repair check forces a full hash check and the comparison against the master copy
            // in StartWork.
            _settings.RepairRequested += () => StartWork(true);
            _settings.Closed += () => InvalidateAll();

            // Only stores and flags the progress, with no UI access here, because the updater may
            // report from its worker thread.
            _updater.Report += p => { _last = p; _dirty = true; };

            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && _settings.IsVisible)
                    _settings.Close(false);
            };

            Opened += OnOpened;
            Closing += OnClosing;

            // Runs before the window opens, so _filling already keeps the combo handlers quiet
            // during setup.
            FillCombos();
        }

        private void InvalidateAll()
        {
            _sidebar.InvalidateVisual();
            _art.InvalidateVisual();
            _bottom.InvalidateVisual();
        }

        /// <summary>
        /// BeginMoveDrag needs pointer-pressed arguments, and the art view's drag event carries
        /// none, so placeholder arguments are built with this window as the source. A failure is
        /// only logged, leaving the window usable.
        /// </summary>
        private void BeginDrag()
        {
            try
            {
                var ev = new PointerPressedEventArgs(
                    this, null, this, default(Point), 0, default(PointerPointProperties),
                    KeyModifiers.None, 1);
                BeginMoveDrag(ev);
            }
            catch (Exception ex) { Log.Warn("window drag: " + ex.Message); }
        }

        private void FillCombos()
        {
            _filling = true;
            try
            {
                // Selects the saved server by name and falls back to the first entry when the name
                // is not in the list. The combo is hidden when there is one server or none.
                _bottom.CmbServer.ItemsSource =
                    _cfg.Servers.Select(s => s.Name).ToList();
                _bottom.CmbServer.SelectedItem = _cfg.CurrentServer.Name;
                if (_bottom.CmbServer.SelectedIndex < 0 && _cfg.Servers.Count > 0)
                    _bottom.CmbServer.SelectedIndex = 0;
                _bottom.CmbServer.IsVisible = _cfg.Servers.Count > 1;

                // Same pattern for client languages. A null current language leaves the selection
                // to the first-entry fallback.
                _bottom.CmbLang.ItemsSource =
                    _cfg.ClientLanguages.Select(l => l.Name).ToList();
                var cur = _cfg.CurrentClientLang;
                if (cur != null) _bottom.CmbLang.SelectedItem = cur.Name;
                if (_bottom.CmbLang.SelectedIndex < 0 && _cfg.ClientLanguages.Count > 0)
                    _bottom.CmbLang.SelectedIndex = 0;
            }
            finally { _filling = false; }
        }

        /// <summary>
        /// SkinCache.Changed may fire off the UI thread, so the reload is posted to the dispatcher
        /// rather than done inline.
        /// </summary>
        private void OnSkinDownloaded()
        {
            try
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _art.ReloadSkin();
                    _sidebar.ReloadSkin();
                });
            }
            catch (Exception ex) { Log.Warn("skin from the site was not applied: " + ex.Message); }
        }

        /// <summary>
        /// The UI timer starts now. The watch timer is only created here, with an interval of at
        /// least 3 seconds, and it starts later in StartWatch after a launch.
        /// </summary>
        private void OnOpened(object sender, EventArgs e)
        {
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _uiTimer.Tick += (s, a) => UiTick();
            _uiTimer.Start();

            _watchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(Math.Max(3, _cfg.WatchIntervalSec))
            };
            _watchTimer.Tick += (s, a) => WatchTick();

            _aliveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Every 30 seconds reports how many launched clients are still alive.
            _aliveTimer.Tick += (s, a) => LauncherAlive.Beat(_cfg, _session.AliveCount);
            _aliveTimer.Start();

            Log.Info("window: " + (int)Width + "x" + (int)Height);
            SkinCache.Changed += OnSkinDownloaded;
            SkinCache.Start(_cfg);

            // Passing --settings on the command line opens the settings overlay at start.
            if (Array.IndexOf(Program.Args, "--settings") >= 0)
                _settings.Open();

            PlatformServices.Current.SelfUpdate.CleanupLeftovers(_cfg);

            // A translocated run stops here, before site data or any update check. It leaves
            // "translocated" as the failure key and shows a platform warning instead.
            if (_cfg.Translocated)
            {
                Log.Error("macOS is running the launcher from a translocated copy: " + _cfg.ExeDir);
                _failure = "translocated";
                _bottom.SetStatus(Lang.T("translocated"), "");
                Notify.Warn(_cfg.Title, "macOS is running this launcher from a temporary copy, so " +
                    "the game cannot be installed next to it.\n\n" +
                    "Quit, then in Finder move the unpacked folder once (drag it to another folder), " +
                    "or run:\n\n    xattr -dr com.apple.quarantine \"GALVIVAN Launcher.app\"\n\n" +
                    "and start it again.");
                return;
            }
            // Site data and the update check run side by side; neither waits for the other.
            LoadSiteDataAsync();
            StartWork(false);
        }

        /// <summary>
        /// Optionally closes running clients, waiting up to 2500 ms, then cancels pending work and
        /// stops every timer and Discord presence.
        /// </summary>
        private void OnClosing(object sender, WindowClosingEventArgs e)
        {
            if (_cfg.CloseGameWithLauncher && _session.AliveCount > 0)
                _session.CloseAllAndWait(2500);
            if (_cts != null) _cts.Cancel();
            if (_uiTimer != null) _uiTimer.Stop();
            DiscordPresence.Shutdown();
            if (_watchTimer != null) _watchTimer.Stop();
            if (_aliveTimer != null) _aliveTimer.Stop();
        }

        /// <summary>
        /// A settings item is recognised by key or by icon, ignoring case. Other items open their
        /// URL, and an item with neither does nothing.
        /// </summary>
        private void OnNav(NavItem item)
        {
            if (string.Equals(item.Key, "settings", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Icon, "settings", StringComparison.OrdinalIgnoreCase))
            {
                _settings.Open();
                return;
            }
            if (!string.IsNullOrEmpty(item.Url))
                Services.OpenUrl(item.Url);
        }

        /// <summary>
        /// Both fetches run off the UI thread. A negative Discord count is skipped as unavailable.
        /// From the first news entry, Title goes to the subtitle, Date to the title and Text to the
        /// body, each only if non-empty.
        /// </summary>
        private void LoadSiteDataAsync()
        {
            Task.Run(() =>
            {
                int online = Services.FetchDiscordOnline(_cfg.DiscordWidget);
                var news = Services.FetchNews(_cfg.NewsUrlLocalized, out _);

                Dispatcher.UIThread.Post(() =>
                {
                    if (online >= 0) { _sidebar.DiscordOnline = online; _sidebar.InvalidateVisual(); }
                    if (news.Count > 0)
                    {
                        var top = news[0];
                        if (!string.IsNullOrEmpty(top.Title)) _art.ArtSubtitle = top.Title;
                        if (!string.IsNullOrEmpty(top.Date)) _art.ArtTitle = top.Date;
                        if (!string.IsNullOrEmpty(top.Text)) _art.ArtText = top.Text;
                        _art.InvalidateVisual();
                    }
                });
            });
        }

        /// <summary>
        /// Throttled to once per 30 s. The timestamp is taken before the host check, so a server
        /// without a host or port is not rechecked on every 100 ms tick.
        /// </summary>
        private void PingServer()
        {
            if ((DateTime.UtcNow - _lastPing).TotalSeconds < 30) return;
            _lastPing = DateTime.UtcNow;
            var srv = _cfg.CurrentServer;
            if (string.IsNullOrEmpty(srv.Host) || srv.Port <= 0) return;
            Task.Run(() =>
            {
                bool online = Services.IsOnline(srv.Host, srv.Port, 2500);
                // The result is applied on the UI thread and marked dirty, so the next UiTick
                // redraws the online indicator.
                Dispatcher.UIThread.Post(() => { _serverOnline = online; _dirty = true; });
            });
        }

        // proverka i, pri neobhodimosti, obnovlenie
        private void StartWork(bool repair)
        {
            // Ignored while an update is being applied. Otherwise it enters Checking, which
            // disables the button, and clears the old failure key.
            if (_state == LauncherState.Updating) return;
            SetState(LauncherState.Checking);
            _failure = null;

            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;

            Task.Run(() =>
            {
                try
                {
                    Status(Lang.T("checking"));
                    // The manifest can force settings. Each non-null Force value overwrites the
                    // in-memory config, with the watch interval kept at 3 or more and strikes at 0
                    // or more.
                    _manifest = _updater.FetchManifest(ct);

                    if (_manifest.ForceAntiCheat.HasValue)
                        _cfg.AntiCheatEnabled = _manifest.ForceAntiCheat.Value;
                    if (_manifest.ForceVerifyBeforeLaunch.HasValue)
                        _cfg.VerifyBeforeLaunch = _manifest.ForceVerifyBeforeLaunch.Value;
                    if (_manifest.ForceWatch.HasValue)
                        _cfg.Watch = _manifest.ForceWatch.Value;
                    if (_manifest.ForceWatchInterval.HasValue)
                        _cfg.WatchIntervalSec = Math.Max(3, _manifest.ForceWatchInterval.Value);
                    if (_manifest.ForceMemoryScan.HasValue)
                        _cfg.MemoryScan = _manifest.ForceMemoryScan.Value;
                    if (!string.IsNullOrEmpty(_manifest.ForceWatchAction))
                        _cfg.WatchAction = _manifest.ForceWatchAction;
                    if (_manifest.ForceStrikesToBan.HasValue)
                        _cfg.StrikesToBan = Math.Max(0, _manifest.ForceStrikesToBan.Value);
                    if (!string.IsNullOrEmpty(_manifest.ForceReportUrl))
                        _cfg.ReportUrl = _manifest.ForceReportUrl;
                    if (!string.IsNullOrEmpty(_manifest.ForceAliveUrl))
                        _cfg.AliveUrl = _manifest.ForceAliveUrl;

                    // When self-update is on and a newer launcher was downloaded and restarted,
                    // the window closes and the file check is skipped.
                    ISelfUpdater self = PlatformServices.Current.SelfUpdate;
                    if (_cfg.SelfUpdate && self.IsUpdateAvailable(_manifest) &&
                        self.DownloadAndRestart(_cfg, _manifest, Status, ct))
                    {
                        Dispatcher.UIThread.Post(() => Close());
                        return;
                    }

                    Status(Lang.T("checking_files"));
                    // A repair or the FullHashCheck setting makes the check hash every file.
                    _plan = _updater.Check(_manifest, repair || _cfg.FullHashCheck, ct);

                    // Comparing against the master copy runs only on repair and only when the
                    // manifest lists files to verify. Up to 20 differences are logged and 10
                    // shown; for example, 14 broken files give 10 lines plus "... and 4 more".
                    if (repair && _manifest.Verify.Count > 0)
                    {
                        List<CheatProblem> broken = AntiCheat.VerifyAgainstMaster(_cfg, _manifest, ct);
                        if (broken.Count > 0)
                        {
                            Log.Warn("checked against the master copy: " + broken.Count + " differ");
                            foreach (var p in broken.Take(20)) Log.Warn("   " + p);
                            string list = string.Join("\n", broken.Take(10).Select(p => "- " + p.What));
                            if (broken.Count > 10) list += "\n... and " + (broken.Count - 10) + " more";
                            Dispatcher.UIThread.Post(() => Dialog.Info(this, _cfg.Title,
                                Lang.T("verify_broken", broken.Count) + "\n\n" + list + "\n\n" + Lang.T("verify_hint")));
                        }
                        else
                            Log.Info("checked against the master copy: no differences (" + _manifest.Verify.Count + " files)");
                    }

                    Dispatcher.UIThread.Post(() =>
                    {
                        // A missing client with FullFromPatch only logs and falls through to the
                        // normal update path. With a full-client URL instead, the state becomes
                        // NeedClient and the download button takes over.
                        if (ClientLooksMissing(_plan) && _cfg.FullFromPatch)
                            Log.Info("first install from the patch: " + _plan.Download.Count + " file(s), " + Fmt.Size(_plan.TotalBytes));
                        else if (!string.IsNullOrEmpty(_cfg.FullClientUrl) && ClientLooksMissing(_plan))
                        {
                            SetState(LauncherState.NeedClient);
                            _bottom.SetStatus(Lang.T("no_client"), "");
                            _bottom.Total = 0; _bottom.File = 0;
                            return;
                        }

                        // AutoDownload goes straight to OnStart, which sees NeedUpdate and runs
                        // RunUpdate.
                        if (_plan.NeedsUpdate)
                        {
                            SetState(LauncherState.NeedUpdate);
                            _bottom.SetStatus(Lang.T("need_update", _plan.Download.Count,
                                Fmt.Size(_plan.TotalBytes)), "");
                            if (_cfg.AutoDownload) OnStart();
                        }
                        else
                        {
                            SetState(LauncherState.Ready);
                            _bottom.Total = 1; _bottom.File = 1;
                            _bottom.SetStatus(Lang.T("ready"), "");
                        }
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // A ManifestException picks a specific status key, and any other exception
                    // maps to no_manifest. An installed game still lands in Ready so it can be
                    // played despite the failed check.
                    Log.Error("checking for updates", ex);
                    var why = ex as ManifestException;
                    bool noGame = !GameStarter.IsGameInstalled(_cfg);
                    _failure = StatusFor(why);
                    Dispatcher.UIThread.Post(() =>
                    {
                        SetState(noGame ? LauncherState.NotInstalled : LauncherState.Ready);
                        _bottom.SetStatus(noGame ?
                            Lang.T("not_installed", Lang.T(StatusFor(why))) :
                            Lang.T(StatusFor(why)), "");
                    });
                }
            });
        }

        /// <summary>
        /// Maps a failure to a Lang key: null gives no_manifest, Signature and Parse get their own
        /// keys, and any other reason falls back to no_manifest.
        /// </summary>
        private static string StatusFor(ManifestException ex)
        {
            if (ex == null) return "no_manifest";
            switch (ex.Reason)
            {
                case ManifestFailure.Signature: return "no_manifest_sig";
                case ManifestFailure.Parse: return "no_manifest_parse";
                default: return "no_manifest";
            }
        }

        /// <summary>
        /// True when the game is not installed or more than half of the manifest's files need
        /// downloading. With 100 files, 51 downloads gives true and 50 gives false, since 50 &gt;
        /// 50 fails. An empty manifest gives false.
        /// </summary>
        private bool ClientLooksMissing(UpdatePlan plan)
        {
            if (!GameStarter.IsGameInstalled(_cfg)) return true;
            int total = plan.Manifest != null ? plan.Manifest.Files.Count : 0;
            return total > 0 && plan.Download.Count > total / 2;
        }

        // knopka CHECK / UPDATE / PLAY
        private void OnStart()
        {
            // The single button's action depends on the state. Playing and Checking do nothing,
            // and any unlisted state starts a check.
            Log.Info("button pressed in state " + _state);
            switch (_state)
            {
                case LauncherState.NeedClient:
                    Services.OpenUrl(_cfg.FullClientUrl);
                    break;
                case LauncherState.NotInstalled:
                    // ne nuzhno zapuskat' igru, kotoroj net; povtoryaem proverku
                    StartWork(false);
                    break;
                case LauncherState.Updating:
                    if (_cts != null) _cts.Cancel();
                    break;
                case LauncherState.NeedUpdate:
                    RunUpdate();
                    break;
                case LauncherState.Ready:
                    LaunchGame();
                    break;
                case LauncherState.Playing:
                    break;
                case LauncherState.Checking:
                    break;
                default:
                    StartWork(false);
                    break;
            }
        }

        /// <summary>
        /// Refuses while the game runs. If the client folder isn't writable it offers an elevated
        /// restart; declining, or a failed restart, continues with the update as is.
        /// </summary>
        private async void RunUpdate()
        {
            if (_updater.IsGameRunning())
            {
                _bottom.SetStatus(Lang.T("game_running"), "");
                return;
            }
            IPlatform plat = PlatformServices.Current;
            if (!plat.Launcher.CanWriteToClientDir(_cfg))
            {
                bool ok = await Dialog.Ask(this, _cfg.Title, Lang.T("elevate"));
                if (ok && plat.Launcher.RestartElevated()) { Close(); return; }
            }

            Log.Info("applying the update: " + _plan.Download.Count + " files");
            SetState(LauncherState.Updating);
            // Replaces the check's token source, so the button, now showing cancel, stops this
            // update.
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            // Taken as a local so the task applies this plan even if a later check replaces _plan.
            UpdatePlan plan = _plan;

            Task.Run(() =>
            {
                try
                {
                    // Success ends in Ready with reloaded skins. Cancellation and errors both
                    // return to NeedUpdate, so the button can retry the same plan.
                    _updater.Apply(plan, ct);
                    Dispatcher.UIThread.Post(() =>
                    {
                        SetState(LauncherState.Ready);
                        _bottom.Total = 1; _bottom.File = 1;
                        _bottom.SetStatus(Lang.T("done"), "");
                        _art.ReloadSkin();
                        _sidebar.ReloadSkin();
                    });
                }
                catch (OperationCanceledException)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        SetState(LauncherState.NeedUpdate);
                        _bottom.SetStatus(Lang.T("need_update", plan.Download.Count,
                            Fmt.Size(plan.TotalBytes)), "");
                    });
                }
                catch (Exception ex)
                {
                    Log.Error("update", ex);
                    Dispatcher.UIThread.Post(() =>
                    {
                        SetState(LauncherState.NeedUpdate);
                        _bottom.SetStatus(Lang.T("error", ex.Message), "");
                    });
                }
            });
        }

        // antichit pered startom; false belyaet zapusk
        private async Task<bool> AntiCheatPassed()
        {
            // With anti-cheat off, the launch always proceeds.
            if (!_cfg.AntiCheatEnabled) return true;

            // StrikesToBan 0 disables the ban. With a limit of 3 and 3 recorded strikes, the start
            // is blocked and a report is sent with the blocked flag true.
            if (_cfg.StrikesToBan > 0)
            {
                int marked = Strikes.Get(_cfg);
                if (marked >= _cfg.StrikesToBan)
                {
                    Log.Warn("start blocked: " + marked + " strikes of " + _cfg.StrikesToBan);
                    CheatReport.Send(_cfg, "start blocked", marked, true);
                    _bottom.SetStatus(Lang.T("ac_banned"), "");
                    return false;
                }
            }

            try
            {
                _bottom.SetStatus(Lang.T("ac_checking"), "");
                // Runs without cancellation. Warnings are only reported, and just the problems
                // that Blocking returns stop the launch.
                List<CheatProblem> all = AntiCheat.CheckBeforeLaunch(_cfg, _manifest, CancellationToken.None);

                ReportWarnings(AntiCheat.Warnings(all));
                List<CheatProblem> problems = AntiCheat.Blocking(all);

                if (problems.Count == 0) return true;

                // A protected-file problem offers a repair check, while other problems are only
                // shown. Either way this launch is refused.
                bool fixable = problems.Exists(p => p.Type == CheatProblem.Kind.ProtectedFile);
                string text = AntiCheat.Describe(problems);

                if (fixable)
                {
                    bool repair = await Dialog.Ask(this, Lang.T("ac_title"),
                        text + "\n\n" + Lang.T("ac_repair") + "?");
                    if (repair) StartWork(true);
                }
                else
                {
                    await Dialog.Info(this, Lang.T("ac_title"), text);
                }

                _bottom.SetStatus(Lang.T("ac_title"), "");
                return false;
            }
            catch (Exception ex)
            {
                // the check itself broke: let them play, but say so
                Log.Warn("anti-cheat: the check did not run: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Logs each warning and sends one combined report with the current strike count. An empty
        /// list sends nothing.
        /// </summary>
        private void ReportWarnings(List<CheatProblem> warnings)
        {
            foreach (var p in warnings)
                Log.Info("anti-cheat, reported only: " + p);
            if (warnings.Count > 0)
                CheatReport.Send(_cfg, AntiCheat.Describe(warnings), Strikes.Get(_cfg), false);
        }

        private async void LaunchGame()
        {
            // The anti-cheat gate comes first; a false result leaves the state unchanged.
            if (!await AntiCheatPassed()) return;

            try
            {
                _bottom.SetStatus(Lang.T("launching"), "");
                int number = _session.NextNumber;
                // Only a non-null process is tracked in the session and gets an exit handler.
                Process p = PlatformServices.Current.Launcher.Start(_cfg, number);
                SetState(LauncherState.Playing);
                _bottom.SetStatus(Lang.T("playing"), "");

                if (p != null)
                {
                    _session.Add(p, _cfg.CurrentServer.Name, number);
                    LauncherAlive.Beat(_cfg, _session.AliveCount);
                    p.EnableRaisingEvents = true;
                    // Exited fires off the UI thread. ExitCode is read in a try and the UI work is
                    // posted. The window returns to Ready and the watch stops only when the last
                    // tracked client has exited.
                    p.Exited += (s, e) =>
                    {
                        int exitCode = 0;
                        try { exitCode = p.ExitCode; } catch { }
                        Dispatcher.UIThread.Post(() =>
                        {
                            OnIntegrityExit(exitCode);
                            if (_session.AliveCount > 0) return;
                            StopWatch();
                            WindowState = WindowState.Normal;
                            SetState(LauncherState.Ready);
                            _bottom.SetStatus(Lang.T("ready"), "");
                        });
                    };
                }

                string after = _cfg.AfterStart;
                // Closing would end the watch timer, so with Watch on a "close" setting becomes
                // "minimize".
                if (_cfg.Watch && after == "close") after = "minimize";   // the watch is still needed

                if (after == "close")
                {
                    // A one-shot timer closes the window 1200 ms after launch.
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                    t.Tick += (s, e) => { t.Stop(); Close(); };
                    t.Start();
                }
                else if (after == "minimize")
                {
                    WindowState = WindowState.Minimized;
                }

                // In the close case Watch is off, so StartWatch returns without starting the
                // timer.
                StartWatch();
            }
            catch (Exception ex)
            {
                Log.Error("starting the game", ex);
                SetState(LauncherState.Ready);
                _bottom.SetStatus(Lang.T("error", ex.Message), "");
            }
        }

        /// <summary>
        /// An empty description means a normal exit. Any described exit code adds a strike and
        /// sends a report.
        /// </summary>
        private void OnIntegrityExit(int exitCode)
        {
            string name = IntegrityExit.Describe(exitCode);
            if (string.IsNullOrEmpty(name)) return;

            Log.Warn("the client reported broken integrity: " + name);
            Strikes.Add(_cfg, name);
            CheatReport.Send(_cfg, name, Strikes.Get(_cfg), false);
        }

        /// <summary>
        /// Resets the file-check clock so the first file check comes a full file interval after
        /// launch. It reapplies the interval because the manifest may have changed WatchIntervalSec
        /// since OnOpened.
        /// </summary>
        private void StartWatch()
        {
            if (!_cfg.Watch || _watchTimer == null) return;
            _lastFileWatch = DateTime.UtcNow;
            _watchTimer.Interval = TimeSpan.FromSeconds(Math.Max(3, _cfg.WatchIntervalSec));
            _watchTimer.Start();
        }

        private void StopWatch()
        {
            if (_watchTimer != null) _watchTimer.Stop();
        }

        /// <summary>
        /// Stops itself once no launched client is alive.
        /// </summary>
        private void WatchTick()
        {
            if (_session.AliveCount == 0) { StopWatch(); return; }

            List<CheatProblem> found = AntiCheat.ScanProcesses(_cfg, _manifest);

            // Processes are scanned every tick, but files at most every max(30,
            // WatchFileIntervalSec) seconds. With a 5 s tick and a file interval of 10, files are
            // checked about every sixth tick. A file-check error is only logged.
            if ((DateTime.UtcNow - _lastFileWatch).TotalSeconds >= Math.Max(30, _cfg.WatchFileIntervalSec))
            {
                _lastFileWatch = DateTime.UtcNow;
                try { found.AddRange(AntiCheat.VerifyFiles(_cfg, _manifest, CancellationToken.None)); }
                catch (Exception ex) { Log.Warn("watch, file check: " + ex.Message); }
            }

            List<CheatProblem> bad = AntiCheat.Blocking(found);
            ReportWarnings(AntiCheat.Warnings(found));
            if (bad.Count == 0) return;

            string text = AntiCheat.Describe(bad);
            Log.Warn("the watch found: " + text);

            // "kill" records a strike, reports, closes the clients and resets the window. "warn"
            // only shows the text, and any other action just logs.
            if (_cfg.WatchAction == "kill")
            {
                Strikes.Add(_cfg, text);
                CheatReport.Send(_cfg, text, Strikes.Get(_cfg), false);
                _session.CloseAllAndWait(2500);
                StopWatch();
                WindowState = WindowState.Normal;
                SetState(LauncherState.Ready);
                _bottom.SetStatus(Lang.T("ac_title"), "");
                Dialog.Info(this, Lang.T("ac_title"), text);
            }
            else if (_cfg.WatchAction == "warn")
            {
                _bottom.SetStatus(text, "");
            }
        }

        /// <summary>
        /// Logs only real changes but always reapplies the button, so language changes refresh the
        /// texts.
        /// </summary>
        private void SetState(LauncherState s)
        {
            if (_state != s) Log.Info("state: " + s);
            _state = s;
            ApplyState();
        }

        /// <summary>
        /// The button is disabled only in Checking and Playing; Updating turns it into a cancel
        /// button.
        /// </summary>
        private void ApplyState()
        {
            switch (_state)
            {
                case LauncherState.Checking:
                    _bottom.SetStartText(Lang.T("start"));
                    _bottom.BtnStart.IsEnabled = false;
                    break;
                case LauncherState.NeedClient:
                    _bottom.SetStartText(Lang.T("download_client"));
                    _bottom.BtnStart.IsEnabled = true;
                    break;
                case LauncherState.NeedUpdate:
                    _bottom.SetStartText(Lang.T("update"));
                    _bottom.BtnStart.IsEnabled = true;
                    break;
                case LauncherState.NotInstalled:
                    _bottom.SetStartText(Lang.T("retry"));
                    _bottom.BtnStart.IsEnabled = true;
                    break;
                case LauncherState.Updating:
                    _bottom.SetStartText(Lang.T("cancel"));
                    _bottom.BtnStart.IsEnabled = true;
                    break;
                case LauncherState.Playing:
                    _bottom.SetStartText(Lang.T("start"));
                    _bottom.BtnStart.IsEnabled = false;
                    break;
                default:
                    _bottom.SetStartText(Lang.T("start"));
                    _bottom.BtnStart.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Posts to the dispatcher, so the background check and self-updater can call it directly.
        /// </summary>
        private void Status(string text)
        {
            Dispatcher.UIThread.Post(() => _bottom.SetStatus(text, ""));
        }

        /// <summary>
        /// Runs every 100 ms. Presence and ping run each tick, while the status redraw waits for
        /// _dirty.
        /// </summary>
        private void UiTick()
        {
            DiscordPresence.Report(_cfg, _session);
            PingServer();
            if (!_dirty) return;
            _dirty = false;

            ProgressInfo p = _last;
            // NeedClient keeps its fixed message and ignores progress data.
            if (_state == LauncherState.NeedClient)
            {
                _bottom.SetStatus(Lang.T("no_client"), "");
                return;
            }
            if (_state == LauncherState.Updating) { _bottom.Total = p.Total; _bottom.File = p.Files; }

            string speed = "";
            _bottom.OnlineState = 0;

            // Speed and ETA appear only while updating at more than 1 B/s. Otherwise OnlineState
            // shows 1 for online, or 2 for offline when a port is configured, and stays 0 with no
            // indicator.
            if (_state == LauncherState.Updating && p.SpeedBps > 1)
            {
                long left = Math.Max(0, p.TotalBytes - p.DoneBytes);
                speed = Fmt.Speed(p.SpeedBps) + "   " + Lang.T("eta", Fmt.Eta(left, p.SpeedBps));
            }
            else if (_serverOnline)
            {
                speed = Lang.T("online");
                _bottom.OnlineState = 1;
            }
            else if (_cfg.CurrentServer.Port > 0)
            {
                speed = Lang.T("offline");
                _bottom.OnlineState = 2;
            }

            // While updating, the progress status plus the current file name is shown. Otherwise,
            // or when empty, the state text is used.
            string status = _state == LauncherState.Updating ? p.Status : "";
            if (!string.IsNullOrEmpty(p.File) && _state == LauncherState.Updating)
                status = p.Status + "  " + Path.GetFileName(p.File);

            _bottom.SetStatus(!string.IsNullOrEmpty(status) ? status : StateText(), speed);
        }

        /// <summary>
        /// Ready shows the failure key when set, so a failed check on an installed game keeps its
        /// reason visible.
        /// </summary>
        private string StateText()
        {
            switch (_state)
            {
                case LauncherState.Ready: return Lang.T(_failure ?? "ready");
                case LauncherState.Playing: return Lang.T("playing");
                case LauncherState.NeedUpdate: return Lang.T("need_update", _plan.Download.Count, Fmt.Size(_plan.TotalBytes));
                case LauncherState.NotInstalled: return Lang.T("not_installed", Lang.T(_failure));
                default: return _failure != null ? Lang.T(_failure) : "";
            }
        }
    }
}

/*
 * Runs the installer's main window. On load it starts the background animation and may check for
 * and apply a client update first. It then loads the catalog and refreshes game licenses in the
 * background. Pages are stacked in PageHost and swapped with a cross-fade, and the last child is
 * taken as the current page. Dialogs go into one overlay slot; OverlayLocked stops that slot from
 * being dismissed and stops the window from closing. License changes set _pageStale, and the page
 * is rebuilt at once when no overlay is open, or else when CloseOverlay finishes its fade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TalleZa.Installer.Core;
using TalleZa.Installer.Views;

namespace TalleZa.Installer
{
    public partial class MainWindow : Window
    {
        public readonly Api Api = new Api();
        /// <summary>
        /// Loaded once when the window is built. Code here treats a non-null Find(slug) result as
        /// "this product is installed".
        /// </summary>
        public InstallStore Installs = InstallStore.Load();
        /// <summary>
        /// Replaced as a whole by each successful catalog fetch. A failed fetch keeps the previous
        /// list.
        /// </summary>
        public List<Product> Products = new List<Product>();
        public Dictionary<string, string> Links = new Dictionary<string, string>();
        public bool AutoUpdate = true;
        public List<string> PassArgs = new List<string>();
        public List<PollGame> Poll;
        /// <summary>
        /// While set, clicks on the dimmed backdrop do nothing, InstallUpdate refuses to start and
        /// OnClosing refuses to close. CloseOverlay clears it.
        /// </summary>
        public bool OverlayLocked;
        /// <summary>
        /// Message OnClosing shows when it refuses to close. CloseOverlay clears it.
        /// </summary>
        public string BusyMessage;
        /// <summary>
        /// When non-null, the update check on load is skipped and the value is passed to
        /// Updater.SignalReady after the first render.
        /// </summary>
        public string AfterUpdateId;

        /// <summary>
        /// Release found by the startup check. It stays null when none was returned.
        /// </summary>
        private ClientRelease _update;
        /// <summary>
        /// Non-null only while an update overlay is running, which also blocks a second
        /// InstallUpdate.
        /// </summary>
        private UpdateOverlay _updating;
        /// <summary>
        /// Set by OnClosing when it cancels a running update, so InstallUpdate returns without
        /// touching the UI.
        /// </summary>
        private bool _closing;
        private DispatcherTimer _toastTimer;
        private bool _receivedCatalog;
        /// <summary>
        /// Re-entry guard for RefreshLicenses. A call that arrives while it runs sets
        /// _licensesAgain, so the running loop makes one more pass instead of a second loop
        /// starting.
        /// </summary>
        private bool _refreshingLicenses;
        private bool _licensesAgain;
        /// <summary>
        /// Set when a license state changed while the page could not be rebuilt. RefreshStalePage
        /// and RefreshCurrentPage clear it.
        /// </summary>
        private bool _pageStale;
        private bool _renewing;

        public MainWindow()
        {
            InitializeComponent();
            VersionText.Text = "v" + AppPaths.Version;
            StateChanged += (s, e) => Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            Loaded += async (s, e) =>
            {
                StartSky();
                // A true result means the update took over, either shutting down or closing, so
                // the catalog is not loaded.
                if (AutoUpdate && AfterUpdateId == null && await UpdateOnStart()) return;
                // The helper is registered only for this base URL and only when an installed
                // record's slug ends in "-subscription". A failure becomes a toast and does not
                // stop startup.
                if (Api.BaseUrl == "https://talleza.com" && Installs.Records.Any(r => r.Slug != null && r.Slug.EndsWith("-subscription", StringComparison.Ordinal)))
                {
                    try { MembershipHelper.Register(); }
                    catch (Exception) { ShowToast("Не удалось подготовить игровой помощник. Закрой игру и повторно запусти установщик."); }
                }
                await ReloadCatalog(true);
            };
            ContentRendered += async (s, e) =>
            {
                if (AfterUpdateId != null)
                {
                    Updater.SignalReady(AfterUpdateId);
                    ShowToast("Установщик обновлён до версии " + AppPaths.Version + ".");
                }
                if (AutoUpdate) await Updater.Cleanup();
            };
        }

        private bool MustUpdate
        {
            // With no release found this is false, so navigation is never blocked.
            get { return _update != null && _update.Mandatory(Updater.Current); }
        }

        private async System.Threading.Tasks.Task<bool> UpdateOnStart()
        {
            _update = await Updater.Check(Api);
            if (_update == null) return false;
            UpdateButton.Content = "Обновить до " + _update.Version;
            UpdateButton.Visibility = Visibility.Visible;
            // The button advertises the release in every case. It is installed automatically only
            // when no overlay is open and this release has not failed before; otherwise the user
            // must click the button.
            if (OverlayHost.Visibility == Visibility.Visible || Updater.FailedBefore(_update)) return false;
            return await InstallUpdate();
        }

        private async System.Threading.Tasks.Task<bool> InstallUpdate()
        {
            if (_update == null || _updating != null) return false;
            if (OverlayLocked)
            {
                ShowToast("Сначала закончи установку игры, потом обновим установщик.");
                return false;
            }
            if (!Updater.CanWrite())
            {
                ShowToast("Вышла версия " + _update.Version + ", но в папку установщика нельзя записать. Скачай новую версию на talleza.com или перенеси установщик в другую папку.");
                return false;
            }
            string result;
            // The overlay is disposed once Run completes, whatever it returns.
            using (var overlay = new UpdateOverlay(this, _update, MustUpdate))
            {
                _updating = overlay;
                ShowOverlay(overlay);
                // Locked so the backdrop cannot dismiss the update. OnClosing still lets a close
                // cancel an update that is not yet applying.
                OverlayLocked = true;
                result = await overlay.Run(PassArgs);
                _updating = null;
            }
            // OnClosing cancelled the update. True tells the startup path to stop.
            if (_closing) return true;
            // A null result from Run means the update was applied and the app shuts down. An empty
            // string closes the overlay silently. Any other text closes the overlay and is shown
            // as a toast, and false lets startup continue.
            if (result == null)
            {
                OverlayLocked = false;
                Application.Current.Shutdown(0);
                return true;
            }
            CloseOverlay();
            if (result != "") ShowToast(result);
            return false;
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            await InstallUpdate();
        }

        private void ShowMustUpdate()
        {
            // Shown instead of the catalog, product and vote pages while MustUpdate is true. One
            // button retries InstallUpdate; the other opens the site.
            ShowPage(new MessageView("Нужен новый установщик",
                "Версия " + AppPaths.Version + " больше не поддерживается. Обнови установщик до " + _update.Version + ": установленные озвучки и вход в аккаунт останутся на месте.",
                "Обновить", async () => { await InstallUpdate(); },
                "Скачать с сайта", () => OpenUrl("https://talleza.com/")));
        }

        private void StartSky()
        {
            Drift(Neb1, 70, 46, 26);
            Drift(Neb2, -60, 40, 32);
            Drift(Neb3, 50, -36, 38);
            // A fixed seed gives the 90 stars the same positions, sizes and opacities on every
            // start. Every fifth index gets the first tint, other multiples of seven the second,
            // and the rest white; for example, i = 35 takes the first tint. Only even indexes
            // twinkle.
            var rnd = new Random(7);
            for (var i = 0; i < 90; i++)
            {
                var size = 1.0 + rnd.NextDouble() * 1.6;
                var star = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = new SolidColorBrush(i % 5 == 0 ? Color.FromRgb(201, 166, 255) : i % 7 == 0 ? Color.FromRgb(242, 200, 121) : Colors.White),
                    Opacity = 0.15 + rnd.NextDouble() * 0.5
                };
                // Positions are spread over a fixed 2400 by 1400 area that does not depend on the
                // window size.
                Canvas.SetLeft(star, rnd.NextDouble() * 2400);
                Canvas.SetTop(star, rnd.NextDouble() * 1400);
                Sky.Children.Add(star);
                if (i % 2 == 0)
                {
                    var anim = new DoubleAnimation(0.08, 0.95, TimeSpan.FromSeconds(1.8 + rnd.NextDouble() * 4))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        BeginTime = TimeSpan.FromSeconds(rnd.NextDouble() * 4),
                        EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                    };
                    star.BeginAnimation(OpacityProperty, anim);
                }
            }
            Pulse(Bar1, 1.5, 0.9, 0);
            Pulse(Bar2, 0.62, 1.1, 0.2);
            Pulse(Bar3, 1.45, 0.8, 0.4);
        }

        private static void Drift(UIElement el, double dx, double dy, double seconds)
        {
            // The cast requires the element's RenderTransform to be a TranslateTransform. The Y
            // leg runs 1.2 times longer than the X leg, so 26 s on X pairs with 31.2 s on Y and
            // the two drift out of phase.
            var t = (TranslateTransform)el.RenderTransform;
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, dx, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = ease
            });
            t.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, dy, TimeSpan.FromSeconds(seconds * 1.2))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = ease
            });
        }

        private static void Pulse(UIElement el, double to, double seconds, double delay)
        {
            // The cast requires a ScaleTransform. The bar scales from 1 to "to" and back, and
            // "delay" staggers the bars.
            var s = (ScaleTransform)el.RenderTransform;
            s.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(delay),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        }

        /// <summary>
        /// Returns true only when a catalog arrived. Only ApiException is caught here; other
        /// exceptions reach the caller. If no catalog has ever arrived and navigation was asked
        /// for, an error page with retry is shown; otherwise the error becomes a toast and the old
        /// Products stay. The account button is updated on both paths.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ReloadCatalog(bool navigate)
        {
            try
            {
                var cat = await Api.Catalog();
                Products = cat.Products;
                Links = cat.Links;
                _receivedCatalog = true;
            }
            catch (ApiException ex)
            {
                if (!_receivedCatalog && navigate)
                    ShowPage(new MessageView("Нет связи с каталогом", ex.Message, "Повторить", async () => await ReloadCatalog(true), "Мои установки", ShowInstalls));
                else ShowToast(ex.Message);
                UpdateAccount();
                return false;
            }
            UpdateAccount();
            if (navigate) ShowCatalog();
            // Not awaited: licenses refresh in the background after the catalog is shown.
            RefreshLicenses();
            return true;
        }

        /// <summary>
        /// async void, so callers continue at once and exceptions are not observed by them. The
        /// guard and the do-while loop merge overlapping calls into extra passes.
        /// </summary>
        private async void RefreshLicenses()
        {
            if (_refreshingLicenses)
            {
                _licensesAgain = true;
                return;
            }
            _refreshingLicenses = true;
            try
            {
                do
                {
                    _licensesAgain = false;
                    // Only products that need a license and are installed are refreshed. ToList
                    // takes a snapshot before the awaits run.
                    foreach (var p in Products.Where(x => x.NeedsLicense && Installs.Find(x.Slug) != null).ToList())
                    {
                        var before = GameLicense.State(p.Slug);
                        await RefreshLicense(p);
                        // The page is marked stale only when the license state actually changed
                        // during the refresh.
                        if (GameLicense.State(p.Slug) != before) _pageStale = true;
                    }
                }
                while (_licensesAgain);
            }
            finally { _refreshingLicenses = false; }
            // While an overlay is open the rebuild waits; CloseOverlay does it after its fade.
            if (_pageStale && OverlayContent.Content == null) RefreshStalePage();
        }

        private void RefreshStalePage()
        {
            _pageStale = false;
            var top = PageHost.Children.Cast<UIElement>().LastOrDefault();
            // Only a product page, or the catalog while signed out, is rebuilt here. The stale
            // flag is cleared even when no rebuild happens.
            if (top is ProductView || (top is CatalogView && Api.Session == null)) RefreshCurrentPage();
        }

        private async System.Threading.Tasks.Task RefreshLicense(Product p)
        {
            // A signed-in owner first gets a fresh license when one is due, and success ends the
            // method. Machine-limit, machine-unbound and denied errors fall through to a plain
            // check, while any other error returns without checking. Users who are signed out or
            // do not own the product go straight to the check, and its errors are ignored.
            if (Api.Session != null && p.Owned)
            {
                if (!GameLicense.NeedsRefresh(p.Slug)) return;
                try { await Api.IssueLicense(p.Slug); return; }
                catch (ApiException ex) when (ex.Code == "machine_limit" || ex.Code == "machine_unbound") { }
                catch (ApiException ex) when (Api.IsDenied(ex)) { }
                catch (Exception) { return; }
            }
            try { await Api.CheckLicense(p.Slug); } catch { }
        }

        /// <summary>
        /// _renewing drops repeat calls while one is in flight. On failure the error text becomes
        /// the toast and the catalog is reloaded without navigating. The page is rebuilt now if no
        /// overlay is open, or else marked stale.
        /// </summary>
        public async System.Threading.Tasks.Task RenewAccess(Product p)
        {
            if (_renewing) return;
            _renewing = true;
            string result;
            try
            {
                await Api.IssueLicense(p.Slug, default(System.Threading.CancellationToken), true);
                result = "Доступ обновлён. Если игра открыта, подожди минуту или перезапусти её.";
            }
            catch (Exception ex)
            {
                result = ex.Message;
                await ReloadCatalog(false);
            }
            finally { _renewing = false; }
            ShowToast(result);
            if (OverlayContent.Content == null) RefreshCurrentPage();
            else _pageStale = true;
        }

        public void UpdateAccount()
        {
            AccountButton.Content = Api.Session == null ? "Войти" : Api.Session.Email;
            AccountButton.ToolTip = Api.Session == null ? "Вход по коду из письма" : "Нажми, чтобы выйти из аккаунта";
        }

        private void MachineReset_Click(object sender, RoutedEventArgs e)
        {
            if (OverlayLocked) return;
            // Resetting needs a session. Signed-out users log in first, and the overlay opens from
            // the login callback.
            Action show = () => ShowOverlay(new MachineResetOverlay(this));
            if (Api.Session == null) ShowLogin(show);
            else show();
        }

        /// <summary>
        /// Re-checks each installed licensed product, ignoring API, IO and access errors, then
        /// always marks the page stale.
        /// </summary>
        public async System.Threading.Tasks.Task CheckAfterMachineReset()
        {
            foreach (var p in Products.Where(x => x.NeedsLicense && Installs.Find(x.Slug) != null).ToList())
            {
                try { await Api.CheckLicense(p.Slug); }
                catch (ApiException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            _pageStale = true;
            if (OverlayContent.Content == null) RefreshStalePage();
        }

        public void ShowPage(UIElement page)
        {
            // The children are copied because each Completed handler removes from Children. Old
            // pages stop hit-testing at once and are removed after a 140 ms fade. The new page is
            // added last, so LastOrDefault treats it as current while the old pages fade.
            foreach (UIElement old in PageHost.Children.Cast<UIElement>().ToList())
            {
                var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
                fadeOut.Completed += (s, e) => PageHost.Children.Remove(old);
                old.IsHitTestVisible = false;
                old.BeginAnimation(OpacityProperty, fadeOut);
            }
            // The new page starts invisible 18 units lower, then fades in and slides up after a 90
            // ms delay.
            page.Opacity = 0;
            page.RenderTransform = new TranslateTransform(0, 18);
            PageHost.Children.Add(page);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(380)) { BeginTime = TimeSpan.FromMilliseconds(90), EasingFunction = ease });
            ((TranslateTransform)page.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(460)) { BeginTime = TimeSpan.FromMilliseconds(90), EasingFunction = ease });
        }

        public void ShowCatalog()
        {
            NavCatalog.IsChecked = true;
            if (MustUpdate) ShowMustUpdate();
            else ShowPage(new CatalogView(this));
        }

        public Product BaseOf(Product p)
        {
            // The base is the product whose slug equals AddonOf, which is not p itself and is not
            // an addon (its AddonOf is ""). For example, AddonOf "x" resolves only to a product
            // "x" whose AddonOf is "". A null or empty AddonOf means no base.
            if (!string.IsNullOrEmpty(p.AddonOf))
                return Products.FirstOrDefault(x => x.Slug == p.AddonOf && x.Slug != p.Slug && x.AddonOf == "");
            return null;
        }

        public List<Product> Addons(Product p)
        {
            // Subscription-catalog products whose base resolves to p.
            return Products.Where(x => x.InSubscriptionCatalog && BaseOf(x)?.Slug == p.Slug).ToList();
        }

        public string SiblingDir(Product p)
        {
            // Looks through the addons of the base in catalog order, then the base itself,
            // skipping p. It returns the first non-empty install directory, or null when no other
            // member of the family is installed.
            var b = BaseOf(p) ?? p;
            return Addons(b).Concat(new[]{ b }).Where(x => x.Slug != p.Slug).Select(x => Installs.Find(x.Slug)?.GameDir).FirstOrDefault(x => !string.IsNullOrEmpty(x));
        }

        public void ShowProduct(Product p)
        {
            if (MustUpdate) { ShowMustUpdate(); return; }
            var parent = BaseOf(p);
            // An addon opens its base's page with its own slug as the second argument. A base
            // product passes null.
            ShowPage(new ProductView(this, parent ?? p, parent != null ? p.Slug : null));
        }

        public void ShowInstalls()
        {
            NavInstalls.IsChecked = true;
            ShowPage(new InstallsView(this));
        }

        public void ShowVote()
        {
            NavVote.IsChecked = true;
            if (MustUpdate) ShowMustUpdate();
            else ShowPage(new VoteView(this));
        }

        private void NavVote_Click(object sender, RoutedEventArgs e)
        {
            ShowVote();
        }

        private void NavCatalog_Click(object sender, RoutedEventArgs e)
        {
            ShowCatalog();
        }

        private void NavInstalls_Click(object sender, RoutedEventArgs e)
        {
            ShowInstalls();
        }

        public void ShowOverlay(UIElement content)
        {
            OverlayContent.Content = content;
            OverlayHost.Visibility = Visibility.Visible;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            OverlayDim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            OverlayContent.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
            // The cast requires the overlay's RenderTransform to be a TransformGroup with a
            // ScaleTransform at index 0 and a TranslateTransform at index 1.
            var grp = (TransformGroup)OverlayContent.RenderTransform;
            grp.Children[0].BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            grp.Children[0].BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            grp.Children[1].BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
        }

        public void CloseOverlay()
        {
            OverlayLocked = false;
            BusyMessage = null;
            // The content being closed is captured. If another overlay opens before the fade
            // completes, the handler leaves that overlay visible.
            var closing = OverlayContent.Content;
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
            fadeOut.Completed += (s, e) =>
            {
                if (closing != OverlayContent.Content) return;
                OverlayHost.Visibility = Visibility.Collapsed;
                OverlayContent.Content = null;
                if (_pageStale) RefreshStalePage();
            };
            OverlayContent.BeginAnimation(OpacityProperty, fadeOut);
            OverlayDim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(160)));
        }

        private void OverlayDim_Click(object sender, MouseButtonEventArgs e)
        {
            if (!OverlayLocked) CloseOverlay();
        }

        public void ShowToast(string text)
        {
            ToastText.Text = text;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
            ((TranslateTransform)Toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
            // Any running timer is stopped, so the newest toast gets its full time. The time is
            // 3.5 s plus 1 s per 40 characters, capped at 9 s: 80 characters show for 5.5 s, and
            // 220 or more show for 9 s.
            if (_toastTimer != null) _toastTimer.Stop();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Min(9, 3.5 + text.Length / 40.0)) };
            _toastTimer.Tick += (s, e) =>
            {
                _toastTimer.Stop();
                Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(260)));
                ((TranslateTransform)Toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(14, TimeSpan.FromMilliseconds(260)));
            };
            _toastTimer.Start();
        }

        public void ShowLogin(Action then = null)
        {
            var login = new LoginOverlay(this);
            // After login the overlay closes and the catalog reloads without navigating. Then the
            // continuation runs, or the current page is rebuilt when there is none.
            login.Done += async () =>
            {
                CloseOverlay();
                await ReloadCatalog(false);
                ShowToast("Готово, ты в аккаунте " + Api.Session?.Email + ".");
                if (then != null) then();
                else RefreshCurrentPage();
            };
            ShowOverlay(login);
        }

        /// <summary>
        /// Rebuilds the top page from current data. A product page is looked up again by slug in
        /// the new Products and falls back to the catalog if it is gone. Its base product is passed
        /// to Again.
        /// </summary>
        public void RefreshCurrentPage()
        {
            _pageStale = false;
            var top = PageHost.Children.Cast<UIElement>().LastOrDefault();
            var pv = top as ProductView;
            if (pv != null)
            {
                var p = Products.FirstOrDefault(x => x.Slug == pv.Product.Slug);
                if (p == null) { ShowCatalog(); return; }
                if (MustUpdate) { ShowMustUpdate(); return; }
                ShowPage(pv.Again(BaseOf(p) ?? p));
            }
            else if (top is InstallsView) ShowInstalls();
            else if (top is VoteView vv) vv.Reload();
            else ShowCatalog();
        }

        private void Account_Click(object sender, RoutedEventArgs e)
        {
            if (Api.Session == null)
            {
                ShowLogin();
                return;
            }
            var email = Api.Session.Email;
            ShowOverlay(new ConfirmOverlay(this, "Выйти из аккаунта?", "Ты вошёл как " + email + ". Установленные озвучки останутся на месте, но для новых установок понадобится войти снова.", "Выйти", async () =>
            {
                await Api.Logout();
                CloseOverlay();
                await ReloadCatalog(false);
                RefreshCurrentPage();
            }));
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Max_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A close during an update that is not yet applying cancels the update and lets the
            // window close; InstallUpdate then sees _closing. While applying, or under any other
            // locked overlay, the close is refused with a toast.
            if (_updating != null && !_updating.Applying)
            {
                _closing = true;
                OverlayLocked = false;
                _updating.Cancel();
            }
            else if (OverlayLocked)
            {
                e.Cancel = true;
                ShowToast(_updating != null ? "Обновляю установщик. Это займёт до минуты." : BusyMessage ?? "Идёт установка. Дождись окончания или нажми «Отмена» — загрузка потом продолжится с того же места.");
            }
            base.OnClosing(e);
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag is a key into the catalog's Links. Unknown keys do nothing.
            var key = Convert.ToString(((FrameworkElement)sender).Tag);
            string url;
            if (Links.TryGetValue(key, out url)) OpenUrl(url);
        }

        public static void OpenUrl(string url)
        {
            Uri uri;
            // Opens only absolute https URLs through the shell. Launch errors are swallowed.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
                catch { }
            }
        }
    }
}

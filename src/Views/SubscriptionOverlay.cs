/*
 * Builds a modal overlay that walks the user through confirming a subscription by linking a
 * Telegram account, then asks the API whether that account is in the subscriber group. Opening the
 * link starts a three-second DispatcherTimer that calls Check(false) until a fifteen-minute
 * deadline, while the manual button calls Check(true), which first demands login. Check shares the
 * _busy and _finished flags with the timer, so only one status request is in flight at a time and
 * none start after confirmation or unloading. On membership, Confirmed reloads the host's catalog
 * and then either opens the product page or refreshes the current page.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    public sealed class SubscriptionOverlay : ContentControl
    {
        private readonly MainWindow _host;
        private readonly string _slug;
        private readonly TextBlock _status;
        private readonly Button _check;
        private readonly DispatcherTimer _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Set in UTC just before the timer starts; each Tick compares DateTime.UtcNow to it and
        /// stops polling once it has passed.
        /// </summary>
        private DateTime _pollUntil;
        /// <summary>
        /// _busy blocks re-entry while a status request is awaited. _finished stops all further
        /// checks after confirmation or unloading, and Confirmed clears it again if the catalog
        /// reload fails.
        /// </summary>
        private bool _busy, _finished;

        public SubscriptionOverlay(MainWindow host, Product product)
        {
            _host = host;
            _slug = product.Slug;
            Focusable = false;
            var stack = new StackPanel();
            stack.Children.Add(Ui.Text("ПОДПИСКА TALLEZA НА BOOSTY", "Eyebrow"));
            var title = Ui.Text("Подтверди подписку через Telegram", "H2", 24);
            title.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(title);
            // Null when nobody is signed in. The third step's text, the first status line and the
            // main button's label all switch on it: with no session the step asks for a sign-in
            // first and the button opens login.
            var mail = host.Api.Session?.Email;
            var steps = new[]
            {
                "Оформи на Boosty любой платный уровень, от " + Product.BoostyFromPriceText + " в месяц. Сейчас каждый из них открывает три озвучки и улучшенную графику.",
                "В настройках Boosty привяжи Telegram и прими приглашение от бота Boosty в закрытую группу «TalleZa · Подписчики».",
                (mail == null ? "Войди в TalleZa с любой своей почтой. Затем нажми" : "Нажми")
                    + " «Открыть Telegram» и в чате с ботом TalleZa нажми «Старт». Бот привяжет Telegram к аккаунту "
                    + (mail ?? "TalleZa") + " и проверит подписку.",
            };
            for (var i = 0; i < steps.Length; i++)
            {
                // The first row gets a 16-pixel top margin to separate the list from the title;
                // the later rows use 10.
                var row = new DockPanel { Margin = new Thickness(0, i == 0 ? 16 : 10, 0, 0) };
                var num = Ui.Text((i + 1) + ".", "Body", 15, "Violet2");
                num.Width = 24;
                num.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(num, Dock.Left);
                row.Children.Add(num);
                row.Children.Add(Ui.Text(steps[i], "Body", 14.5, "Ink"));
                stack.Children.Add(row);
            }
            var op = Ui.Button("Открыть Boosty", "LinkButton", (s, e) => MainWindow.OpenUrl(Product.BoostyBlogUrl));
            op.HorizontalAlignment = HorizontalAlignment.Left;
            op.Margin = new Thickness(24, 8, 0, 0);
            stack.Children.Add(op);
            _status = Ui.Text(mail == null ? "Telegram привязывается к аккаунту TalleZa, поэтому сначала нужен вход." : "Проверяю, привязан ли Telegram…", "Body", 13.5);
            _status.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(_status);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            var close = Ui.Button("Закрыть", "GhostButton", (s, e) => host.CloseOverlay());
            close.Margin = new Thickness(0, 0, 12, 0);
            buttons.Children.Add(close);
            // The manual check passes fresh=true. That makes Check prompt for login when signed
            // out, is forwarded to TelegramStatus, and selects the longer not-linked hint.
            _check = Ui.Button("Проверить подписку", "GhostButton", async (s, e) => await Check(true));
            _check.Margin = new Thickness(0, 0, 12, 0);
            buttons.Children.Add(_check);
            buttons.Children.Add(Ui.Button(mail == null ? "Войти" : "Открыть Telegram", "GlowButton", async (s, e) => await OpenTelegram()));
            stack.Children.Add(buttons);
            Content = Ui.OverlayCard(stack, 560);
            // The deadline is tested before each request, so polling ends fifteen minutes after
            // the link was opened even when no answer arrives. Check(false) returns quietly if a
            // request is still running.
            _poll.Tick += async (s, e) =>
            {
                if (DateTime.UtcNow > _pollUntil) { _poll.Stop(); return; }
                await Check(false);
            };
            // A silent check runs on load only when a session exists, so an already linked member
            // is confirmed without pressing anything.
            Loaded += async (s, e) => { if (_host.Api.Session != null) await Check(false); };
            // Marking the overlay finished on unload stops a pending tick or await from starting
            // new requests for a closed overlay.
            Unloaded += (s, e) => { _finished = true; _poll.Stop(); };
        }

        /// <summary>
        /// Returns false when signed in. Otherwise it opens the login flow and returns true, so the
        /// caller should stop.
        /// </summary>
        private bool NeedLogin()
        {
            if (_host.Api.Session != null) return false;
            // The post-login callback rebuilds the overlay from the reloaded product list. It
            // reopens the overlay only if the product is still not owned.
            _host.ShowLogin(() =>
            {
                var p = _host.Products.FirstOrDefault(x => x.Slug == _slug);
                if (p != null && !p.Owned) _host.ShowOverlay(new SubscriptionOverlay(_host, p));
                else _host.RefreshCurrentPage();
            });
            return true;
        }

        /// <summary>
        /// Without a session this only opens login. Otherwise it fetches a link-start URL, opens
        /// it, and starts polling every three seconds for fifteen minutes.
        /// </summary>
        private async Task OpenTelegram()
        {
            if (NeedLogin()) return;
            try
            {
                MainWindow.OpenUrl(await _host.Api.TelegramLinkStart(CancellationToken.None));
                Show("Жду подтверждения в Telegram: нажми «Старт» в чате с ботом TalleZa.", false);
                _pollUntil = DateTime.UtcNow.AddMinutes(15);
                _poll.Start();
            }
            catch (ApiException ex)
            {
                // An auth error closes the overlay, refreshes the account display and shows the
                // message as a toast. Other API errors appear in the status line as warnings.
                if (ex.IsAuth) { _host.CloseOverlay(); _host.UpdateAccount(); _host.ShowToast(ex.Message); }
                else Show(ex.Message, true);
            }
        }

        /// <summary>
        /// Turns the status reply into one message or into Confirmed. Ready and Linked are tested
        /// before Member, so Member is read only for a linked account.
        /// </summary>
        private async Task Check(bool fresh)
        {
            if (_busy || _finished) return;
            // Only manual checks prompt for login. A polled check with no session reaches the next
            // line and returns quietly.
            if (fresh && NeedLogin()) return;
            if (_host.Api.Session == null) return;
            _busy = true;
            // The button stays disabled during the request, and finally re-enables it on every
            // path, including exceptions.
            _check.IsEnabled = false;
            try
            {
                var state = await _host.Api.TelegramStatus(fresh, CancellationToken.None);
                if (!state.Ready)
                {
                    Show("Подтверждение через Telegram ещё настраивается. Загляни чуть позже.", false);
                }
                else if (!state.Linked)
                {
                    Show(fresh ? "Telegram пока не привязан. Нажми «Открыть Telegram» и «Старт» в чате с ботом." : "Telegram пока не привязан к аккаунту.", false);
                }
                else if (state.Member == true)
                {
                    await Confirmed();
                }
                else if (!state.Member.HasValue)
                {
                    Show("Telegram сейчас не ответил на проверку. Нажми «Проверить подписку» через минуту.", true);
                }
                else
                {
                    Show("Telegram" + (state.Username != null ? " @" + state.Username : "") + " привязан, но в закрытой группе подписчиков его нет. " +
                         "Проверь подписку на Boosty и прими приглашение от бота Boosty, затем нажми «Проверить подписку».", true);
                }
            }
            catch (ApiException ex)
            {
                if (ex.IsAuth) { _host.CloseOverlay(); _host.UpdateAccount(); _host.ShowToast(ex.Message); }
                else Show(ex.Message, true);
            }
            finally
            {
                _busy = false;
                _check.IsEnabled = true;
            }
        }

        /// <summary>
        /// warn picks the Danger brush; otherwise Muted.
        /// </summary>
        private void Show(string text, bool warn)
        {
            _status.Text = text;
            _status.Foreground = Ui.Brush(warn ? "Danger" : "Muted");
        }

        /// <summary>
        /// Polling stops and _finished is set before the catalog reload is awaited, so ticks during
        /// the reload do nothing. If the reload fails, _finished is reset so the manual button
        /// works again. Otherwise the overlay closes and the product is found by slug in the
        /// reloaded list. If it is owned, its page opens; if not, the current page refreshes and a
        /// toast asks the user to retry later.
        /// </summary>
        private async Task Confirmed()
        {
            _poll.Stop();
            _finished = true;
            Show("Подписка подтверждена.", false);
            // Replaces the Muted brush that Show just set with Teal for the success text.
            _status.Foreground = Ui.Brush("Teal");
            if (!await _host.ReloadCatalog(false))
            {
                _finished = false;
                Show("Подписка подтверждена, но каталог не загрузился. Нажми «Проверить подписку» ещё раз.", true);
                return;
            }
            var p = _host.Products.FirstOrDefault(x => x.Slug == _slug);
            _host.CloseOverlay();
            if (p != null && p.Owned)
            {
                _host.ShowProduct(p);
                _host.ShowToast("Подписка подтверждена. Доступ к озвучкам и графике открыт.");
            }
            else
            {
                _host.RefreshCurrentPage();
                _host.ShowToast("Подписка подтверждена, но доступ ещё не появился. Нажми «Проверить подписку» через минуту.");
            }
        }
    }
}

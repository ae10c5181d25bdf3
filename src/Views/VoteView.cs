/*
 * Builds the game-voting page: a header, a search box, a card grid and a footer. The page is
 * filled first from the host's cached poll and then from the server. Load and Vote both pass
 * through one static single-slot semaphore, and every server reply goes to Apply. Apply either
 * updates the existing cards in place or rebuilds them, carrying over clicks not yet sent. A
 * card's Wanted holds the user's local choice until the server confirms it, and while any card has
 * one, automatic reloads and reordering wait. The _settle timer delays reordering, while _fresh
 * and window activation trigger reloads once the data is old enough.
 */
using TalleZa.Installer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TalleZa.Installer.Views
{
    /// <summary>
    /// Голосование за следующую игру для озвучки. Список и голоса общие с сайтом.
    /// Карточки пересортировываются по голосам, когда пользователь перестаёт с ними работать.
    /// </summary>
    public sealed class VoteView : ScrollViewer
    {
        readonly MainWindow _host;
        readonly VoteGrid _grid = new VoteGrid();
        /// <summary>
        /// Cards keyed by game id, kept in step with _grid by Apply.
        /// </summary>
        readonly Dictionary<string, VoteCard> _cards = new Dictionary<string, VoteCard>();
        readonly ContentControl _state = new ContentControl { Focusable = false };
        readonly StackPanel _list = new StackPanel { Visibility = Visibility.Collapsed };
        readonly TextBox _search = new TextBox { Style = Ui.Res<Style>("Input"), MaxLength = 60, FontSize = 15, Padding = new Thickness(40, 11, 16, 11) };
        readonly TextBlock _empty;
        /// <summary>
        /// Pause after the latest vote or reload before cards are reordered.
        /// </summary>
        readonly DispatcherTimer _settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        /// <summary>
        /// Game ids in the order of the latest server list; Settle applies it to the grid.
        /// </summary>
        List<string> _order = new List<string>();
        /// <summary>
        /// Ticks every 45 seconds, but Fresh reloads only if the list is at least 40 seconds old.
        /// </summary>
        readonly DispatcherTimer _fresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
        /// <summary>
        /// MinValue makes the first freshness check always pass.
        /// </summary>
        DateTime _loadedAt = DateTime.MinValue;
        /// <summary>
        /// Set on Unloaded; timers and pending async work check it before touching the page.
        /// </summary>
        bool _dead;
        /// <summary>
        /// True from the start of Load until its finally block, so Fresh does not queue a second
        /// reload.
        /// </summary>
        bool _loading;

        // Запросы к голосованию идут по одному; семафор общий для всех экземпляров VoteView.
        static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Whether the latest Wait came from a background load; Settle then also avoids reordering
        /// under the mouse.
        /// </summary>
        bool _quiet;

        public VoteView(MainWindow host)
        {
            _host = host;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Focusable = false;

            var body = new StackPanel { MaxWidth = 1120, Margin = new Thickness(40, 34, 40, 40) };
            body.Children.Add(Ui.Text("ГОЛОСОВАНИЕ", "Eyebrow"));
            var head = new TextBlock { Style = Ui.Res<Style>("H1"), Margin = new Thickness(0, 10, 0, 0) };
            head.Inlines.Add(new Run("Какую игру озвучить "));
            head.Inlines.Add(new Run("следующей?") { Foreground = Ui.Brush("BrandGradient") });
            body.Children.Add(head);
            var lead = Ui.Text("Отметь игры, в которых хочешь услышать русские голоса. Можно выбрать сразу несколько. Каждый голос поднимает игру выше в списке.", "Body");
            lead.Margin = new Thickness(0, 12, 0, 22);
            lead.MaxWidth = 700;
            lead.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(lead);

            body.Children.Add(_state);

            _list.Children.Add(Tools());
            _list.Children.Add(_grid);
            _empty = Ui.Text("В голосовании такой игры нет. Предложи её на Boosty, ссылка ниже.", "Body");
            _empty.Margin = new Thickness(0, 26, 0, 10);
            _empty.Visibility = Visibility.Collapsed;
            _list.Children.Add(_empty);
            _list.Children.Add(Note());
            body.Children.Add(_list);
            Content = body;

            // Порядок карточек меняется не сразу после голоса, а после паузы (см. Settle).
            _settle.Tick += (s, e) => Settle();
            // Пока окно активно, список освежается, если он старше 40 секунд.
            _fresh.Tick += (s, e) => { if (_host.IsActive) Fresh(TimeSpan.FromSeconds(40)); };
            // Subscribing on Loaded and unsubscribing on Unloaded keeps the host's Activated event
            // from holding a removed view.
            Loaded += (s, e) => { _host.Activated += Returned; _fresh.Start(); };
            Unloaded += (s, e) => { _dead = true; _settle.Stop(); _fresh.Stop(); _host.Activated -= Returned; };

            // Сначала показываем уже загруженный список, затем загружаем свежий.
            if (host.Poll != null) Apply(host.Poll, false);
            Reload();
        }

        UIElement Tools()
        {
            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 22), LastChildFill = false };

            // Stacks the text box, icon and placeholder in one cell. The icon and placeholder are
            // not hit-testable, so clicks reach the text box.
            var searchWrap = new Grid { Width = 360 };
            AutomationProperties.SetName(_search, "Найти игру в списке");
            searchWrap.Children.Add(_search);
            searchWrap.Children.Add(new Path
            {
                Data = Geometry.Parse("M6,0.8 A5.2,5.2 0 1 1 5.99,0.8 M10,10 L14,14"),
                Stroke = Ui.Brush("Muted"), StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0),
            });
            var placeholder = Ui.Text("Найти игру", "Body", 15);
            placeholder.Margin = new Thickness(43, 0, 0, 0);
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            placeholder.IsHitTestVisible = false;
            placeholder.Opacity = 0.8;
            searchWrap.Children.Add(placeholder);
            // The placeholder shows only while the box is empty, and every change re-runs the
            // filter.
            _search.TextChanged += (s, e) => { placeholder.Visibility = _search.Text == "" ? Visibility.Visible : Visibility.Collapsed; Filter(); };
            bar.Children.Add(searchWrap);

            var tip = Ui.Text("Передумал? Нажми ещё раз, и голос снимется.", "Body", 13);
            tip.VerticalAlignment = VerticalAlignment.Center;
            tip.Margin = new Thickness(20, 0, 0, 0);
            tip.Opacity = 0.85;
            bar.Children.Add(tip);
            return bar;
        }

        UIElement Note()
        {
            var stack = new StackPanel { Margin = new Thickness(0, 34, 0, 0), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(Ui.Text("Список и голоса общие с сайтом talleza.com. По результатам мы выбираем, за что браться дальше, но озвучить все игры из списка не обещаем.", "Body", 14));
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            line.Children.Add(Ui.Text("Нужной игры нет?", "Body", 14));
            var link = Ui.Button("Напиши её название на Boosty", "LinkButton", (s, e) =>
            {
                // A missing key leaves url null; both null and empty fall back to
                // Product.BoostyBlogUrl.
                _host.Links.TryGetValue("boosty", out var url);
                MainWindow.OpenUrl(url != "" && url != null ? url : Product.BoostyBlogUrl);
            });
            link.Foreground = Ui.Brush("Gold");
            link.FontSize = 14;
            link.VerticalAlignment = VerticalAlignment.Center;
            link.Margin = new Thickness(8, 0, 0, 0);
            line.Children.Add(link);
            stack.Children.Add(line);
            var note = Ui.Text("Названия и обложки игр принадлежат их правообладателям.", "Body", 12.5);
            note.Margin = new Thickness(0, 10, 0, 0);
            note.Opacity = 0.75;
            stack.Children.Add(note);
            return stack;
        }

        /// <summary>
        /// Returning to the window reloads the list unless it loaded within the last 2 seconds.
        /// </summary>
        void Returned(object? sender, EventArgs e) => Fresh(TimeSpan.FromSeconds(2));

        void Fresh(TimeSpan age)
        {
            // Не перезагружаем, пока идёт загрузка, голос ещё не отправлен или список свежий.
            if (_dead || _loading || _cards.Values.Any(c => c.Wanted.HasValue) || (DateTime.UtcNow - _loadedAt) < age) return;
            Reload();
        }

        /// <summary>
        /// async void lets the constructor and button handlers start Load without awaiting it.
        /// </summary>
        public async void Reload() => await Load();

        async Task Load()
        {
            // Shows the loading text only when no cards exist, so a refresh never blanks a visible
            // list.
            if (_cards.Count == 0) ShowState("Загружаем список игр…", null);
            _loading = true;
            // _loading is set before the wait, so it already blocks Fresh while this load queues
            // behind a vote.
            await _gate.WaitAsync();
            try
            {
                // The view may have been unloaded while waiting on the semaphore.
                if (_dead) return;
                var list = await _host.Api.Poll(default);
                _loadedAt = DateTime.UtcNow;
                Apply(list, true);
            }
            catch (Exception ex)
            {
                // The error appears only when nothing else is on screen; with cards present, the
                // older list stays without a message.
                if (_cards.Count == 0 && !_dead)
                    ShowState(ex is ApiException ? ex.Message : "Не удалось загрузить голосование. Попробуй ещё раз.", "Повторить");
            }
            finally
            {
                _gate.Release();
                _loading = false;
                // Runs after success and failure alike.
                _host.UpdateAccount();
            }
        }

        void ShowState(string text, string? action)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(Ui.Text(text, "Body"));
            if (action != null)
            {
                var btn = Ui.Button(action, "GhostButton", (s, e) => Reload());
                btn.HorizontalAlignment = HorizontalAlignment.Left;
                btn.Margin = new Thickness(0, 14, 0, 0);
                stack.Children.Add(btn);
            }
            _state.Content = stack;
        }

        void Apply(List<PollGame> games, bool quiet = false)
        {
            // The host cache is updated even for an unloaded view, so the next VoteView starts
            // from it.
            _host.Poll = games;
            if (_dead) return;
            _state.Content = null;
            _order = games.Select(g => g.Id).ToList();

            // Тот же набор игр: карточки обновляются на месте, порядок поменяет Settle.
            if (_cards.Count == games.Count && games.All(g => _cards.ContainsKey(g.Id)))
            {
                foreach (var g in games) { _cards[g.Id].Game = g; _cards[g.Id].Draw(); }
                // The in-place path never reorders directly; it restarts the settle timer.
                Wait(quiet);
                return;
            }

            // Новый набор: карточки строятся заново, неотправленные щелчки переносятся.
            var pending = _cards.Values.Where(c => c.Wanted.HasValue).ToDictionary(c => c.Game.Id, c => c.Wanted);
            _cards.Clear();
            _grid.Clear();
            foreach (var g in games)
            {
                var card = new VoteCard(g, Vote);
                if (pending.TryGetValue(g.Id, out var w)) card.Wanted = w;
                card.Draw();
                _cards[g.Id] = card;
                _grid.Add(card);
            }
            _list.Visibility = Visibility.Visible;
            // Re-applies the current search text to the new cards.
            Filter();
            LoadCovers(_cards.Values.ToList());
        }

        /// <summary>
        /// Four workers share one queue and stop when it empties or the view unloads. Each checks
        /// Count and dequeues with no await in between, so no two workers take the same card.
        /// </summary>
        async void LoadCovers(List<VoteCard> cards)
        {
            var queue = new Queue<VoteCard>(cards);
            async Task worker()
            {
                while (queue.Count > 0 && !_dead)
                {
                    var card = queue.Dequeue();
                    var img = await Ui.Cover(_host.Api, card.Game.Cover, 320);
                    // A null result leaves the card without a cover.
                    if (img != null) card.Show(img);
                    // Даём интерфейсу отрисоваться между обложками.
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }
            // Четыре параллельных загрузки.
            await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => worker()));
        }

        /// <summary>
        /// An id with no card is ignored.
        /// </summary>
        public void VoteFor(string id) { if (_cards.TryGetValue(id, out var card)) Vote(card); }

        async void Vote(VoteCard card)
        {
            string id = card.Game.Id;
            // Toggles against the pending choice, or against the server state when there is none.
            // If the server says not voted, the first click sets Wanted true and a second sets it
            // false, which matches the server, so the check below clears it without a request.
            card.Wanted = !(card.Wanted ?? card.Game.Voted);
            card.Draw();
            // Restarts the settle timer so cards do not jump while the user is clicking.
            Wait();

            // Clicks on several cards queue here and are sent one at a time.
            await _gate.WaitAsync();
            try
            {
                // Пока щёлк сохранялся, список могла переставить перерисовка:
                // дальше работаем уже с той карточкой, что сейчас на экране.
                if (_cards.TryGetValue(id, out var fresh)) card = fresh;
                // Null when an earlier queued vote for this game has already been sent or dropped.
                if (card.Wanted == null) return;
                bool want = card.Wanted.Value;
                if (want == card.Game.Voted)
                {
                    // Состояние совпадает с сервером: отправлять нечего.
                    card.Wanted = null;
                    return;
                }
                var list = await _host.Api.PollVote(id, want, default);
                _loadedAt = DateTime.UtcNow;
                // Пока шёл запрос, выбор не менялся: голос учтён.
                if (card.Wanted == want) card.Wanted = null;
                Apply(list);
                // The toast appears only when this choice was confirmed and nothing newer is
                // pending.
                if (card.Wanted == null)
                    _host.ShowToast("Голос за «" + card.Game.Title + (want ? "» принят." : "» снят."));
            }
            catch (Exception ex)
            {
                // The pending choice is dropped so the card shows the server state again, but it
                // is kept to repeat after login.
                var wanted = card.Wanted;
                card.Wanted = null;
                // Без входа голос не принять: предлагаем войти и повторяем голос.
                if (ex is ApiException api && api.Code == "login_required" && !_dead
                    && _host.OverlayContent.Content == null)
                    AskLogin(id, wanted);
                _host.ShowToast(ex is ApiException ? ex.Message : "Голос не отправился. Попробуй ещё раз.");
            }
            finally
            {
                _gate.Release();
                card.Draw();
                Wait();
                _host.UpdateAccount();
            }
        }

        /// <summary>
        /// Passes ShowLogin a callback that reloads the list and repeats the lost vote.
        /// </summary>
        void AskLogin(string id, bool? want) => _host.ShowLogin(async () =>
        {
            // An unloaded view cannot vote, so the host's current page is refreshed instead.
            if (_dead) { _host.RefreshCurrentPage(); return; }
            await Load();
            // После входа повторяем голос, если сервер его ещё не учёл.
            if (want != null && _cards.TryGetValue(id, out var card)
                && card.Game.Voted != want && card.Wanted == null)
                Vote(card);
        });

        /// <summary>
        /// Each call restarts the timer, so several quick clicks lead to one reorder 900 ms after
        /// the last. The latest call's quiet flag wins.
        /// </summary>
        void Wait(bool quiet = false)
        {
            _quiet = quiet;
            _settle.Stop();
            if (!_dead) _settle.Start();
        }

        // Порядок меняется, только когда нет неотправленных щелчков, фокус клавиатуры
        // не в сетке, а после фоновой загрузки ещё и мышь не над сеткой.
        void Settle()
        {
            // Runs once per start; the deferral branches below start it again, so Settle retries
            // every 900 ms.
            _settle.Stop();
            if (_dead || _cards.Values.Any(c => c.Wanted.HasValue)) return;
            // Работа с клавиатуры внутри сетки: переставлять карточки под фокусом рано.
            if (_grid.IsKeyboardFocusWithin && InputManager.Current.MostRecentInputDevice is KeyboardDevice)
            { _settle.Start(); return; }
            // После фоновой загрузки не переставляем карточки под курсором в активном окне.
            if (_quiet && _grid.IsMouseOver && _host.IsActive) { _settle.Start(); return; }
            // Only ids that still have a card are used, in server order.
            _grid.Reorder(_order.Where(_cards.ContainsKey).Select(id => _cards[id]).ToList());
        }

        // Текст для поиска: нижний регистр, ё и э как е, без апострофов и точек.
        static string Norm(string s)
        {
            // The leading space puts a space before every word, including the first, so a search
            // for " " + word matches word starts. "Half-Life 2" becomes " half life 2": the hyphen
            // and space each add one separator, and runs of separators collapse to one.
            var sb = new StringBuilder(" ");
            var lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if (c == '\'' || c == '’' || c == '.') continue; // д'Артаньян = дартаньян
                if (c == 'ё' || c == 'э') c = 'е';
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb[sb.Length - 1] != ' ') sb.Append(' '); // прочие знаки разделяют слова
            }
            return sb.ToString();
        }

        void Filter()
        {
            // An empty query gives no words, so All is true and every card shows.
            var qs = Norm(_search.Text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // For "half life" flat is "halflife"; for "halflife" it is the same.
            string flat = string.Concat(qs);
            bool any = false;
            foreach (var card in _cards.Values)
            {
                var text = Norm(card.Game.Title + " " + card.Game.Find);
                // Каждое слово запроса ищется с начала слова.
                bool match = qs.All(w => text.Contains(" " + w));
                // Запрос длиннее трёх знаков ищется и в тексте без пробелов.
                if (!match && flat.Length > 3) match = text.Replace(" ", "").Contains(flat);
                card.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                any |= match;
            }
            // The empty-result text shows only when cards exist and none match.
            _empty.Visibility = any || _cards.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Asks the grid to measure again after card visibility has changed.
            _grid.InvalidateMeasure();
        }
    }
}

/*
 * Runs one product install inside an overlay panel on the main window. It asks for the game
 * folder, installs with live progress, then shows a done, other-edition or error screen. Every
 * screen is built into the one shared `_panel`, and `Header` clears it first, so each step fully
 * replaces the last. The constructor goes straight to `Run` when a folder is already known and to
 * `StepFolder` otherwise. `Run` sets `_host.OverlayLocked` while it works and clears it before the
 * done, other-edition or error screens. On cancellation or an auth failure it closes the overlay
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TalleZa.Installer.Core;
using WpfPath = System.Windows.Shapes.Path;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfStyle = System.Windows.Style;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace TalleZa.Installer.Views
{
    // Выбор папки игры, установка и её исходы. Панель поверх окна, а не отдельное окно.
    public sealed class InstallOverlay : ContentControl
    {
        private readonly MainWindow _host;
        private readonly Product _product;
        private readonly StackPanel _panel = new StackPanel();
        /// <summary>
        /// Replaced by a new source on every `Run`, so the progress screen's cancel button always
        /// cancels the install currently running.
        /// </summary>
        private CancellationTokenSource _cts;

        public InstallOverlay(MainWindow host, Product product, string knownDir = null)
        {
            _host = host;
            _product = product;
            Focusable = false;
            Content = Ui.OverlayCard(_panel, 580);
            // With a known folder there is no folder screen at all, and installation starts as the
            // overlay opens.
            if (knownDir != null) Run(knownDir);  // обновление: папку спрашивать незачем
            else StepFolder();
        }

        /// <summary>
        /// Each step calls this first, so controls left by the previous step are removed before the
        /// new ones are added.
        /// </summary>
        private void Header(string eyebrow, string title)
        {
            _panel.Children.Clear();
            _panel.Children.Add(Ui.Text(eyebrow, "Eyebrow"));
            var head = Ui.Text(title, "H2", 24);
            head.Margin = new Thickness(0, 8, 0, 0);
            _panel.Children.Add(head);
        }

        /// <summary>
        /// Folder of the install already recorded for this product's slug, or null when there is no
        /// record.
        /// </summary>
        private string Current { get { return _host.Installs.Find(_product.Slug)?.GameDir; } }

        /// <summary>
        /// Ignores surrounding spaces, trailing slashes and letter case, so "C:\Game\ " and
        /// "c:\game" match. A null on either side is never a match, so a missing current install
        /// matches nothing.
        /// </summary>
        private static bool SameDir(string a, string b) =>
            a != null && b != null
            && string.Equals(a.Trim().TrimEnd('\\', '/'), b.Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The part name is added only when the host reports a base product for this one, e.g.
        /// "УСТАНОВКА · TITLE · PART".
        /// </summary>
        private string Eyebrow { get { return ("Установка · " + _product.Title + (_host.BaseOf(_product) != null ? " · " + _product.PartName : "")).ToUpperInvariant(); } }

        /// <summary>
        /// Builds the whole folder screen first, then wires validation, prefills a sibling folder
        /// and only then awaits the disk search. The user can type or browse while the search runs.
        /// </summary>
        private async void StepFolder()
        {
            Header(Eyebrow, "Где лежит игра?");

            var status = Ui.Text("Ищу папку игры на дисках…");
            status.Margin = new Thickness(0, 10, 0, 14);
            _panel.Children.Add(status);

            var box = new WpfTextBox { Style = Ui.Res<WpfStyle>("Input"), FontSize = 14 };
            var browse = Ui.Button("Обзор…", "GhostButton");
            browse.Margin = new Thickness(10, 0, 0, 0);
            var row = new DockPanel();
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(browse);
            row.Children.Add(box);
            _panel.Children.Add(row);

            var found = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            _panel.Children.Add(found);

            var check = Ui.Text("", "Body", 13.5);
            check.Margin = new Thickness(0, 10, 0, 0);
            _panel.Children.Add(check);

            var act = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = WpfHorizontalAlignment.Right,
                Margin = new Thickness(0, 20, 0, 0),
            };

            var cancel = Ui.Button("Отмена", "GhostButton");
            cancel.Margin = new Thickness(0, 0, 12, 0);
            cancel.Click += delegate { _host.CloseOverlay(); };
            var go = Ui.Button("Установить", "GlowButton");
            go.IsEnabled = false;
            // Uses the box text at click time, and the button is enabled only after `validate`
            // accepted that text.
            go.Click += delegate { Run(box.Text.Trim()); };
            act.Children.Add(cancel);
            act.Children.Add(go);
            _panel.Children.Add(act);

            var current = Current;                       // папка уже стоящей игры
            // True when the product is already installed and that folder still exists. It adds the
            // note about reusing already downloaded files and changes the not-found message.
            bool moving = current != null && Directory.Exists(current);

            // Rechecks the box on every edit. Empty text clears the message and disables Install
            // without counting as an error. The version is read only for a valid folder, and read
            // errors just drop the version from the message. A valid folder equal to the existing
            // install gets the "will check and update" text instead of the fresh-install one.
            Action validate = () =>
            {
                string dir = box.Text.Trim();
                if (string.IsNullOrEmpty(dir)) { check.Text = ""; go.IsEnabled = false; return; }  // пусто — не ошибка
                string why; bool ok = InstallEngine.LooksLikeGame(dir, _product, out why);
                string version = null;
                if (ok)
                    try { version = GameLocator.ReportedVersion(dir, _product.Slug); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InstallException) { }
                bool sameAsOld = ok && SameDir(dir, current) && Directory.Exists(current);
                check.Text = !ok ? why
                    : sameAsOld ? "В этой папке пакет уже стоит. Установка проверит и обновит его файлы."
                    : "✓  Это папка " + _product.Title + (version == null ? "" : " " + version) + ". Можно ставить."
                        + (moving ? " Уже скачанные файлы возьму из прежней папки." : "");
                check.Foreground = Ui.Brush(ok ? "Teal" : "Danger");
                go.IsEnabled = ok;
            };
            // Hooked before the sibling prefill so that assigning `box.Text` below already runs
            // validation.
            box.TextChanged += delegate { validate(); };

            // A sibling folder is offered only if it differs from the current install and passes
            // the same game check as typed input.
            string sibling = _host.SiblingDir(_product);
            if (sibling != null && (SameDir(sibling, current) ||
                !InstallEngine.LooksLikeGame(sibling, _product, out _)))
                sibling = null;
            if (sibling != null) box.Text = sibling;     // подстановка сразу толкает validate

            browse.Click += delegate
            {
                using (var dlg = new WinFormsFolderBrowserDialog
                {
                    Description = "Папка, где лежит игра " + _product.Title,
                    ShowNewFolderButton = false,
                })
                {
                    // Opens the dialog at the typed folder when it exists, so browsing starts from
                    // the user's current choice.
                    if (Directory.Exists(box.Text.Trim())) dlg.SelectedPath = box.Text.Trim();
                    if (dlg.ShowDialog() == WinFormsDialogResult.OK) box.Text = dlg.SelectedPath;
                }
            };

            // The search gets 10 seconds. A timeout or any other failure becomes an empty list and
            // ends in the "not found" message rather than an error.
            List<string> hits;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                try { hits = await GameLocator.Find(_product, cts.Token); }
                catch { hits = new List<string>(); }
            }
            // Свой на первое место:
            if (sibling != null)
            {
                // Drops any copy of the sibling from the search results before putting it first,
                // so it is listed once and ranked top.
                hits.RemoveAll(d => string.Equals(d.TrimEnd('\\'), sibling.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                hits.Insert(0, sibling);
            }
            // Runs after the sibling insert. That is harmless, because a sibling equal to the
            // current install was already cleared above.
            hits.RemoveAll(d => SameDir(d, current));    // её нынешнюю найдённой считать незачем

            // A typed or prefilled path is never overwritten; the first hit is used only when the
            // box is still empty. Link buttons appear only for two or more hits. E.g. hits [A, B]
            // with an empty box put A in the box and show links for A and B.
            if (hits.Count > 0)
            {
                status.Text = hits.Count == 1
                    ? "Нашёл игру. Проверь, что это та копия, в которую ставим."
                    : "Нашёл несколько копий игры. Выбери нужную.";
                if (box.Text.Trim() == "") box.Text = hits[0];
                if (hits.Count > 1)
                    foreach (string h in hits)
                    {
                        var b = Ui.Button(h, "LinkButton");
                        b.HorizontalAlignment = WpfHorizontalAlignment.Left;
                        b.Padding = new Thickness(0, 3, 0, 3);
                        b.Click += delegate { box.Text = h; };
                        found.Children.Add(b);
                    }
            }
            else
            {
                // Names the first detection file the product looks for, falling back to the
                // product title when it has none.
                status.Text = (moving ? "Другой копии игры не нашёл." : "Сам игру не нашёл.")
                    + " Укажи папку, где лежит " + (_product.DetectFiles.FirstOrDefault() ?? _product.Title) + ".";
            }
        }

        /// <summary>
        /// Replaces the panel with the progress screen, runs the install, then optionally activates
        /// a license, and ends on one outcome screen. Retry and the other-edition path call it
        /// again with the same folder.
        /// </summary>
        private async void Run(string gameDir)
        {
            Header(Eyebrow, _product.IsGraphics ? "Ставлю улучшенную графику" : "Ставлю озвучку");
            _host.OverlayLocked = true;

            var percent = new TextBlock
            {
                Text = "0%",
                FontFamily = Ui.Res<FontFamily>("HeadFont"),
                FontSize = 54,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Ui.Brush("BrandGradient"),
                Margin = new Thickness(0, 16, 0, 0),
            };
            _panel.Children.Add(percent);

            // Полоса: градиентная заливка шириной по проценту и блик, который бежит по ней.
            var fill = new Grid { HorizontalAlignment = WpfHorizontalAlignment.Left, Width = 0 };
            fill.Children.Add(new Border { Background = Ui.Brush("BrandGradient") });
            var sheen = new Rectangle
            {
                Width = 90,
                HorizontalAlignment = WpfHorizontalAlignment.Left,
                Opacity = 0.5,
                IsHitTestVisible = false,
                Fill = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                        new GradientStop(Colors.White, 0.5),
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
                    }, 0),
            };
            var sheenMove = new TranslateTransform(-100, 0);
            sheen.RenderTransform = sheenMove;
            // The sheen slides from -100 to 620 every 1.8 seconds without end; the finally block
            // below stops it.
            sheenMove.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-100, 620, TimeSpan.FromSeconds(1.8))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });

            var track = new Grid { Height = 12, Margin = new Thickness(0, 8, 0, 0) };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)) });
            fill.Children.Add(sheen);
            Ui.RoundClip(fill, 6);
            track.Children.Add(fill);
            _panel.Children.Add(track);

            var line1 = Ui.Text("Проверяю доступ…", "Body", 14, "Ink");
            line1.Margin = new Thickness(0, 14, 0, 0);
            var line2 = Ui.Text(" ", "Body", 13);
            line2.Margin = new Thickness(0, 4, 0, 0);
            _panel.Children.Add(line1);
            _panel.Children.Add(line2);

            var cancel = Ui.Button("Отмена", "GhostButton");
            cancel.Click += delegate { if (_cts != null) _cts.Cancel(); };
            cancel.HorizontalAlignment = WpfHorizontalAlignment.Right;
            cancel.Margin = new Thickness(0, 20, 0, 0);
            _panel.Children.Add(cancel);

            _cts = new CancellationTokenSource();

            // Captured before installing so `StepDone` can tell whether the install moved away
            // from a previous folder.
            string before = Current;
            // Created here, on the UI thread, so reports from the engine arrive back on that
            // thread and may touch controls directly.
            var progress = new Progress<InstallProgress>(p =>
            {
                // Percent is truncated, not rounded: 37.9 shows "37%".
                percent.Text = ((int)p.Percent) + "%";
                // Relies on the track already being laid out. With a 500-wide track, 40% animates
                // the fill to 200.
                double target = track.ActualWidth * p.Percent / 100.0;
                fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(250)) { EasingFunction = Ui.Ease });
                switch (p.Stage)
                {
                    case "check":
                        line1.Text = "Проверяю, что уже на месте…";
                        line2.Text = p.File ?? " ";
                        break;
                    case "carry":
                        line1.Text = "Беру готовое из прежней папки: " + Fmt.Size(p.Done) + " из " + Fmt.Size(p.Total);
                        line2.Text = p.File ?? " ";
                        break;
                    case "download":
                        // The remaining time is the bytes left divided by speed, added only when
                        // the speed is positive. E.g. total 100 MB, done 40 MB at 2 MB/s gives 30
                        // seconds.
                        line1.Text = "Скачано " + Fmt.Size(p.Done) + " из " + Fmt.Size(p.Total)
                            + (p.Speed > 0 ? "  ·  " + Fmt.Speed(p.Speed) + "  ·  осталось " + Fmt.Eta((p.Total - p.Done) / p.Speed) : "");
                        line2.Text = p.File ?? " ";
                        break;
                    case "local":
                        line1.Text = "Проверено " + Fmt.Size(p.Done) + " из " + Fmt.Size(p.Total);
                        line2.Text = p.File ?? " ";
                        break;
                    case "apply":
                        line1.Text = "Раскладываю файлы по папке игры…";
                        line2.Text = "Этот шаг нельзя прервать, он занимает секунды.";
                        // Once files are being placed the cancel button stays disabled for the
                        // rest of this screen.
                        cancel.IsEnabled = false;
                        break;
                }
            });

            try
            {
                var rec = await InstallEngine.Install(_host.Api, _host.Installs, _product, gameDir, progress, _cts.Token);
                string licenseProblem = null, licenseHint = null;
                bool sessionLost = false;
                // Activation runs only after the files are installed, and any failure here is kept
                // as text for the done screen rather than failing the install. Auth failures also
                // mark the session as lost. Server errors (status 500 and up), timeouts and
                // network errors get the "try later" hint, while other API errors get none.
                if (_product.NeedsLicense)
                {
                    line1.Text = "Активирую пакет на этом компьютере…";
                    line2.Text = " ";
                    try { await _host.Api.IssueLicense(_product.Slug); }
                    catch (OperationCanceledException) { licenseProblem = "сервер не ответил вовремя."; licenseHint = "Открой установщик позже — он выдаст доступ сам."; }
                    catch (ApiException ex) when (ex.IsAuth) { licenseProblem = ex.Message; licenseHint = "Войди в аккаунт снова, и установщик выдаст доступ сам."; sessionLost = true; }
                    catch (ApiException ex) { licenseProblem = ex.Message; licenseHint = ex.Status >= 500 || ex.Code == "timeout" || ex.Code == "network" ? "Открой установщик позже — он выдаст доступ сам." : null; }
                    catch (Exception ex) { licenseProblem = ex.Message; licenseHint = "Открой установщик позже — он выдаст доступ сам."; }
                }
                // Unlocked before the done screen is built. The account refresh after a lost
                // session comes only once that screen is in place.
                _host.OverlayLocked = false;
                StepDone(rec, licenseProblem, licenseHint, before);
                if (sessionLost) _host.UpdateAccount();
            }
            catch (OperationCanceledException)
            {
                _host.CloseOverlay();
                _host.ShowToast("Установка остановлена. Скачанное сохранено — в следующий раз продолжим с того же места.");
            }
            catch (ApiException ex) when (ex.IsAuth)
            {
                _host.CloseOverlay();
                _host.UpdateAccount();
                _host.ShowToast(ex.Message);
            }
            catch (InstallException ex) when (ex.OtherEdition != null)
            {
                _host.OverlayLocked = false;
                StepOtherEdition(ex.OtherEdition, gameDir);  // другое издание: выход — удалить и поставить
            }
            catch (Exception ex)
            {
                _host.OverlayLocked = false;
                StepError(ex.Message, gameDir);
            }
            // The panel is rebuilt on every outcome, so the endless sheen is stopped with it.
            finally { sheenMove.BeginAnimation(TranslateTransform.XProperty, null); }
        }

        // --- исходы ---

        // В папке стоит другое издание: выход — удалить его и поставить заново.
        private void StepOtherEdition(InstallRecord other, string gameDir)
        {
            Header(Eyebrow, "В этой папке стоит другое издание");
            var say = Ui.Text("В " + other.GameDir + " установлено «" + other.Title + "» v" + other.Version
                + ". Чтобы поставить " + (_product.InSubscriptionCatalog ? "издание по подписке" : "это издание") + ", прежнее нужно удалить: установщик уберёт его файлы и вернёт исходные файлы игры. Сохранения останутся на месте. Перед этим закрой игру.");
            say.Margin = new Thickness(0, 12, 0, 0);
            _panel.Children.Add(say);

            var act = new StackPanel { Orientation = WpfOrientation.Horizontal, HorizontalAlignment = WpfHorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
            var cancel = Ui.Button("Отмена", "GhostButton");
            cancel.Margin = new Thickness(0, 0, 12, 0);
            cancel.Click += delegate { _host.CloseOverlay(); };
            act.Children.Add(cancel);
            var ok = Ui.Button("Удалить и установить", "GlowButton");
            ok.Click += async delegate
            {
                Header(Eyebrow, "Удаляю прежнее издание");
                var wait = Ui.Text("Возвращаю исходные файлы игры. Не закрывай установщик.");
                wait.Margin = new Thickness(0, 12, 0, 0);
                _panel.Children.Add(wait);
                _host.OverlayLocked = true;
                try
                {
                    await InstallEngine.Uninstall(_host.Installs, other);
                    // The stored license is removed only when no install record for that slug
                    // remains after uninstalling.
                    if (_host.Installs.Find(other.Slug) == null) GameLicense.Delete(other.Slug);
                }
                catch (Exception ex) { _host.OverlayLocked = false; StepError(ex.Message, gameDir); return; }
                Run(gameDir);
            };
            act.Children.Add(ok);
            _panel.Children.Add(act);
        }

        /// <summary>
        /// `before` is the folder recorded before installing. `licenseProblem` and `licenseHint`
        /// are null when activation was skipped or succeeded.
        /// </summary>
        private void StepDone(InstallRecord rec, string licenseProblem = null, string licenseHint = null, string before = null)
        {
            Header("ГОТОВО", _product.IsGraphics ? "Улучшенная графика установлена" : _product.Title + " говорит по-русски");

            // Отрисовка с нуля: штрих чертится поверх зелёного кружка.
            var check = new WpfPath
            {
                Data = Geometry.Parse("M6,17 L14,25 L28,9"),
                Stroke = Ui.Brush("Teal"),
                StrokeThickness = 3.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeDashArray = new DoubleCollection { 20, 20 },
                StrokeDashOffset = 20,
                HorizontalAlignment = WpfHorizontalAlignment.Center,
                VerticalAlignment = WpfVerticalAlignment.Center,
            };
            // Waits 200 ms before the tick is drawn, then reveals it over 650 ms.
            check.BeginAnimation(Shape.StrokeDashOffsetProperty, new DoubleAnimation(20, 0, TimeSpan.FromMilliseconds(650))
            {
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = Ui.Ease,
            });

            var mark = new Grid
            {
                Width = 70,
                Height = 70,
                HorizontalAlignment = WpfHorizontalAlignment.Left,
                Margin = new Thickness(0, 18, 0, 0),
            };
            mark.Children.Add(new Ellipse
            {
                Stroke = Ui.Brush("Teal"),
                StrokeThickness = 1.5,
                Fill = new SolidColorBrush(Color.FromArgb(31, 0x5E, 0xEA, 0xD4)),
            });
            mark.Children.Add(check);
            _panel.Children.Add(mark);

            var say = Ui.Text(_product.IsGraphics
                ? "Улучшенная графика v" + rec.Version + " установлена в " + rec.GameDir + ". Запусти игру и включи " + _product.GraphicsSwitch + ". Пока подписка действует, игра сама продлевает доступ."
                : "Озвучка v" + rec.Version + " установлена в " + rec.GameDir + ". Запусти игру как обычно. Удалить или обновить озвучку можно в разделе «Мои установки».");
            say.Margin = new Thickness(0, 16, 0, 0);
            _panel.Children.Add(say);

            // Shown only when a previous folder existed, differs from the new one and still exists
            // on disk.
            if (before != null && !SameDir(before, rec.GameDir) && Directory.Exists(before))
            {
                var note = Ui.Text("В прежней папке " + before + " всё осталось как было. Обновления и удаление теперь относятся к новой; чтобы вернуться к прежней, нажми «Другая папка».", "Body", 13.5);
                note.Margin = new Thickness(0, 10, 0, 0);
                _panel.Children.Add(note);
            }
            // The files are installed either way, so a failed activation appears as an extra
            // warning with an optional hint rather than a separate screen.
            if (licenseProblem != null)
            {
                var miss = Ui.Text("Файлы на месте, но доступ в игре не выдан: " + licenseProblem + (licenseHint != null ? " " + licenseHint : ""), "Body", 13.5, "Danger");
                miss.Margin = new Thickness(0, 10, 0, 0);
                _panel.Children.Add(miss);
            }

            var act = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = WpfHorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0),
            };
            var open = Ui.Button("Открыть папку игры", "GhostButton");
            open.Margin = new Thickness(0, 0, 12, 0);
            open.Click += delegate
            {
                // Quotes the folder so paths with spaces open correctly; a failure to launch
                // Explorer is ignored.
                try { Process.Start("explorer.exe", "\"" + rec.GameDir + "\""); } catch { }
            };
            act.Children.Add(open);
            var ok = Ui.Button("Отлично", "GlowButton");
            // Refreshes the host page after closing so it shows the new install.
            ok.Click += delegate { _host.CloseOverlay(); _host.RefreshCurrentPage(); };
            act.Children.Add(ok);
            _panel.Children.Add(act);
        }

        /// <summary>
        /// Shows the error message with Close and Retry. Retry calls `Run` again with the same
        /// folder, which makes a new cancellation source and locks the overlay again.
        /// </summary>
        private void StepError(string message, string gameDir)
        {
            Header("НЕ ПОЛУЧИЛОСЬ", "Установка остановилась");
            var say = Ui.Text(message);
            say.Margin = new Thickness(0, 12, 0, 0);
            _panel.Children.Add(say);

            var act = new StackPanel
            {
                Orientation = WpfOrientation.Horizontal,
                HorizontalAlignment = WpfHorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0),
            };
            var close = Ui.Button("Закрыть", "GhostButton");
            close.Margin = new Thickness(0, 0, 12, 0);
            close.Click += delegate { _host.CloseOverlay(); };
            act.Children.Add(close);
            var retry = Ui.Button("Повторить", "GlowButton");
            retry.Click += delegate { Run(gameDir); };
            act.Children.Add(retry);
            _panel.Children.Add(act);
        }
    }
}

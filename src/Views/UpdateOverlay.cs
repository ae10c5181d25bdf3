/*
 * Shows a card over the installer that downloads a release, applies it and reports the result to
 * the caller as a string. The constructor only builds the card. Run then downloads while scaling
 * the progress bar, hands the bytes to Updater.Apply on a background thread, and maps each outcome
 * or exception to null (new version started), an empty string (cancelled or message dismissed) or
 * an error text. Run, Cancel and the button share _cts and _read. This lets a cancel stop the
 * download, and it lets the button release Run from waiting after the rollback-failure message.
 */
using TalleZa.Installer.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalleZa.Installer.Views
{
    /// <summary>
    /// Окно обновления поверх установщика: качает новую версию, показывает ход закачки
    /// и перезапускает установщик. При обязательном обновлении кнопка закрывает
    /// установщик целиком, при необязательном только отменяет обновление.
    /// </summary>
    public sealed class UpdateOverlay : ContentControl, IDisposable
    {
        /// <summary>
        /// Appended to errors after which the user may have to fetch the installer by hand. The
        /// leading space lets it follow a finished sentence directly.
        /// </summary>
        const string Manual = " Скачать новую версию вручную можно на talleza.com.";

        readonly MainWindow _host;
        readonly ClientRelease _release;
        readonly Button _later;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly TextBlock _status = Ui.Text("Скачиваю…", "Body", 13.5);
        /// <summary>
        /// Scales the fill along X: 0 is empty and 1 is full. RenderTransformOrigin on the fill
        /// pins the left edge, so the bar grows to the right.
        /// </summary>
        readonly ScaleTransform _fill = new ScaleTransform(0, 1);
        /// <summary>
        /// Completed by Cancel, so that Run can return once the user presses the button after the
        /// rollback-failure message.
        /// </summary>
        readonly TaskCompletionSource<bool> _read = new TaskCompletionSource<bool>();

        // Показано сообщение о том, что прежнюю версию вернуть не удалось.
        bool _message;
        /// <summary>
        /// True only while Updater.Apply runs. Run resets it in a finally block, so it also drops
        /// back when Apply throws.
        /// </summary>
        public bool Applying { get; private set; }

        public UpdateOverlay(MainWindow host, ClientRelease release, bool mandatory)
        {
            _host = host;
            _release = release;
            Focusable = false;

            var body = new StackPanel();
            body.Children.Add(Ui.Text("ОБНОВЛЕНИЕ", "Eyebrow"));
            // A release without a version gives a heading with no number rather than throwing.
            var head = Ui.Text("Ставлю версию " + (release.Version?.ToString() ?? ""), "H2", 24);
            head.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(head);
            var text = Ui.Text("Установщик перезапустится сам. Озвучки в играх и вход в аккаунт останутся на месте.", "Body");
            text.Margin = new Thickness(0, 10, 0, 18);
            body.Children.Add(text);

            var fill = new Border { Background = Ui.Brush("BrandGradient"), CornerRadius = new CornerRadius(4), RenderTransform = _fill, RenderTransformOrigin = new Point(0, 0.5) };
            body.Children.Add(new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
                Child = fill,
            });
            _status.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(_status);

            _later = Ui.Button(mandatory ? "Закрыть" : "Не сейчас", "GhostButton", (s, e) =>
            {
                // Обязательное обновление закрывает установщик целиком. После сообщения
                // о провале кнопка только снимает ожидание.
                if (mandatory && !_message)
                    host.Close();
                else
                    Cancel();
            });
            _later.HorizontalAlignment = HorizontalAlignment.Right;
            _later.Margin = new Thickness(0, 18, 0, 0);
            body.Children.Add(_later);

            Content = Ui.OverlayCard(body, 500);
        }

        /// <summary>Отменяет закачку и снимает ожидание после сообщения о провале.</summary>
        public void Cancel()
        {
            // Disabling the button stops repeated clicks. TrySetResult and the caught
            // ObjectDisposedException make a second call, or a call after Dispose, harmless.
            _later.IsEnabled = false;
            _read.TrySetResult(true);
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// null, если новая версия запущена; "" после отмены или закрытого сообщения;
        /// иначе текст ошибки. passArgs передаются новой версии.
        /// </summary>
        public async Task<string?> Run(IList<string> passArgs)
        {
            try
            {
                // Clamps progress to 0..1: a reported 1.2 fills the bar and -0.1 empties it.
                // Progress<T> posts its callback to the synchronization context it was created on.
                var progress = new Progress<double>(v => _fill.ScaleX = Math.Max(0, Math.Min(1, v)));
                var bytes = await Updater.Download(_host.Api, _release, progress, _cts.Token);
                // Catches a cancel that lands after the download finished, so Apply never starts
                // once the user has cancelled.
                _cts.Token.ThrowIfCancellationRequested();

                // From here on the update can no longer be cancelled from the card.
                _later.IsEnabled = false;
                Applying = true;
                _status.Text = "Перезапускаю…";
                // Gives the background call its own copy of the arguments.
                var args = new List<string>(passArgs);
                UpdateOutcome result;
                try
                {
                    // Подмена файла идёт в фоне, чтобы не замораживать интерфейс.
                    result = await Task.Run(() => Updater.Apply(_release, bytes, args,
                        () => Dispatcher.BeginInvoke(new Action(() => _status.Text = "Новая версия не открылась. Возвращаю прежнюю…"))));
                }
                finally { Applying = false; }
                // Only Started returns null. Busy and RolledBack return at once with text.
                switch (result)
                {
                    case UpdateOutcome.Started:
                        return null;
                    case UpdateOutcome.Busy:
                        return "Обновление уже ставит другое окно установщика. Закрой это окно и открой установщик заново.";
                    case UpdateOutcome.RolledBack:
                        return "Новая версия не открылась, поэтому работает прежняя." + Manual;
                    default: // прежний файл вернуть не удалось
                        _status.Text = "Новая версия не открылась, а вернуть прежний файл не даёт другая программа, обычно антивирус. Пока окно открыто, установщик пробует сам. Если потом он не запустится, переименуй в его папке «" + Updater.OldFileName + "» в «" + Updater.FileName + "» или скачай установщик заново на talleza.com.";
                        _message = true;
                        _later.Content = "Понятно";
                        _later.IsEnabled = true;
                        // The button now goes to Cancel because _message is true, and Cancel
                        // completes _read.
                        await _read.Task;
                        return "";
                }
            }
            catch (OperationCanceledException)
            {
                // Без отмены пользователем это истёкшее время ожидания закачки.
                return _cts.IsCancellationRequested ? "" : "Обновление не успело скачаться. Попробуем при следующем запуске.";
            }
            catch (HttpRequestException)
            {
                // Network failures during the download end up here.
                return "Обновление не скачалось: нет связи с сервером. Попробуем при следующем запуске.";
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied while writing next to the installer.
                return "Не получилось обновить установщик: нет прав на запись в его папку." + Manual;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                // For IO and invalid-data errors the exception text is shown to the user; any
                // other exception gets the generic text below.
                return "Обновление не установилось. " + ex.Message + Manual;
            }
            catch (Exception)
            {
                return "Обновление не установилось." + Manual;
            }
        }

        /// <summary>
        /// Only the token source is disposed; Cancel tolerates being called afterwards.
        /// </summary>
        public void Dispose() => _cts.Dispose();
    }
}

/*
 * A sign-in overlay in two steps: the user enters an email address, which is sent to the host's
 * API to start sign-in, then enters a six-digit code, which is sent for verification. Both steps
 * rebuild the same StackPanel after Header clears it, and each step adds the shared _error block
 * back. The email is kept in _email, so going back to the first step fills it in again. The Done
 * event fires only after verification succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    // Вход в аккаунт TalleZa: почта → код из письма.
    public sealed class LoginOverlay : ContentControl
    {
        readonly MainWindow _host;
        /// <summary>
        /// Raised only when AuthVerify returns without an ApiException; a failed code leaves the
        /// overlay on the code step.
        /// </summary>
        public event Action Done;

        readonly StackPanel _panel = new StackPanel();
        /// <summary>
        /// One TextBlock serves both steps; Header empties its text and each step adds it back to
        /// the panel.
        /// </summary>
        readonly TextBlock _error = Ui.Text("", "Body", 13.5, "Danger");
        /// <summary>
        /// Shared by both steps: StepEmail fills its box with it and stores the trimmed input here,
        /// and StepCode shows it and sends it with the code.
        /// </summary>
        string _email = "";

        public LoginOverlay(MainWindow host)
        {
            _host = host;
            Focusable = false;
            Content = Ui.OverlayCard(_panel, 460);
            StepEmail();
        }

        void Header(string title, string text)
        {
            // Clearing also detaches _error, so the step that follows can add it to the panel
            // again.
            _panel.Children.Clear();
            _panel.Children.Add(Ui.Text("АККАУНТ TALLEZA", "Eyebrow"));
            var h = Ui.Text(title, "H2", 24);
            h.Margin = new Thickness(0, 8, 0, 0);
            _panel.Children.Add(h);
            var sub = Ui.Text(text, "Body");
            sub.Margin = new Thickness(0, 10, 0, 18);
            _panel.Children.Add(sub);
            _error.Text = "";
        }

        void StepEmail()
        {
            Header("Вход по почте", "Введи почту своего аккаунта Patreon. Пришлём код для входа в TalleZa.");
            var box = new TextBox { Style = Ui.Res<Style>("Input"), Text = _email, MaxLength = 190 };
            _panel.Children.Add(box);
            _error.Margin = new Thickness(0, 10, 0, 0);
            _panel.Children.Add(_error);
            var go = Ui.Button("Получить код", "GlowButton");
            go.Margin = new Thickness(0, 14, 0, 0);
            go.HorizontalAlignment = HorizontalAlignment.Stretch;
            _panel.Children.Add(go);

            Func<Task> submit = async () =>
            {
                // Enter reaches here too, so a pending request is not sent again.
                if (!go.IsEnabled) return;
                _email = box.Text.Trim();
                if (!_email.Contains("@") || !_email.Contains("."))
                {
                    _error.Text = "Проверь адрес почты.";
                    return;
                }
                // The disabled button also blocks repeat sends; it is turned back on only when an
                // ApiException arrives, since on success StepCode replaces the panel.
                go.IsEnabled = false;
                try
                {
                    var dev = await _host.Api.AuthStart(_email);
                    StepCode(dev);
                }
                catch (ApiException ex) { _error.Text = ex.Message; go.IsEnabled = true; }
            };
            go.Click += async (s, e) => await submit();
            box.KeyDown += async (s, e) => { if (e.Key == Key.Return) await submit(); };
            // Focus is queued on the dispatcher so it runs after the new box has been added to the
            // panel.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                box.Focus(); box.CaretIndex = box.Text.Length;
            }));
        }

        void StepCode(string devCode)
        {
            Header("Код из письма", "Отправили шесть цифр на " + _email + ". Письмо приходит за минуту; если его нет — загляни в «Спам».");
            var box = new TextBox
            {
                Style = Ui.Res<Style>("Input"), MaxLength = 6, FontSize = 28, FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center, FontFamily = new System.Windows.Media.FontFamily("Consolas")
            };
            _panel.Children.Add(box);
            _error.Margin = new Thickness(0, 10, 0, 0);
            _panel.Children.Add(_error);
            var go = Ui.Button("Войти", "GlowButton");
            go.Margin = new Thickness(0, 14, 0, 0);
            _panel.Children.Add(go);
            var back = Ui.Button("Указать другую почту", "LinkButton", (s, e) => StepEmail());
            back.HorizontalAlignment = HorizontalAlignment.Center;
            back.Margin = new Thickness(0, 14, 0, 0);
            _panel.Children.Add(back);
            // This is the string returned by AuthStart; when it is not null it is shown beneath
            // the buttons.
            if (devCode != null)
            {
                var dev = Ui.Text("Тестовый сервер: код " + devCode, "Body", 12.5, "Teal");
                dev.TextAlignment = TextAlignment.Center;
                dev.Margin = new Thickness(0, 10, 0, 0);
                _panel.Children.Add(dev);
            }

            // Click and TextChanged can both call submit, so this flag lets only one request run
            // at a time.
            bool busy = false;
            Func<Task> submit = async () =>
            {
                // Keeps only digits, so text such as "12-34" becomes "1234", which is too short
                // and is not sent.
                var code = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(box.Text, char.IsDigit)));
                if (busy || code.Length != 6) return;
                busy = true; go.IsEnabled = false;
                try
                {
                    await _host.Api.AuthVerify(_email, code);
                    // The event is copied to a local first, so a handler removed after the null
                    // check cannot cause a null call.
                    var done = Done;
                    if (done != null) done();
                }
                catch (ApiException ex)
                {
                    // Selecting the old code lets the next typing replace it, and once the sixth
                    // digit arrives TextChanged submits again.
                    _error.Text = ex.Message; go.IsEnabled = true; busy = false; box.SelectAll();
                }
            };
            go.Click += async (s, e) => await submit();
            // Rejects typed non-digit characters; the digit filter in submit handles text that
            // arrives another way.
            box.PreviewTextInput += (s, e) => { e.Handled = !System.Linq.Enumerable.All(e.Text, char.IsDigit); };
            // The code is sent as soon as the sixth character arrives, without pressing the
            // button.
            box.TextChanged += async (s, e) => { if (box.Text.Length == 6) await submit(); };
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => box.Focus()));
        }
    }
}

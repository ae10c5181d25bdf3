/*
 * Static helpers that build styled WPF elements from application resources, plus a few small
 * reusable controls. Text, Button and Badge look up styles by key through Res. StatusBadge and
 * AddonPill pick a label from a product, its install record and the sign-in state. Cover loads
 * cover images from an embedded resource or from a disk cache refreshed over HTTP, and keeps
 * decoded images in a static dictionary. ClipBorder, MessageView and ConfirmOverlay are layout
 * pieces; ConfirmOverlay can lock the host's overlay while its action runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    public static class Ui
    {
        /// <summary>
        /// Shared by every animation that Stagger creates.
        /// </summary>
        public static readonly CubicEase Ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// FindResource throws when the key is missing, and the cast throws if the resource has
        /// another type, so every style and brush key passed to these helpers must exist.
        /// </summary>
        public static T Res<T>(string key) => (T)Application.Current.FindResource(key);

        public static Brush Brush(string key) => Res<Brush>(key);

        /// <summary>
        /// A size of 0 or less keeps the style's font size; a null brush or weight keeps the
        /// style's value.
        /// </summary>
        public static TextBlock Text(string text, string style = "Body", double size = 0, string brush = null, FontWeight? weight = null)
        {
            var tb = new TextBlock { Text = text, Style = Res<Style>(style) };
            if (size > 0) tb.FontSize = size;
            if (brush != null) tb.Foreground = Brush(brush);
            if (weight != null) tb.FontWeight = weight.Value;
            return tb;
        }

        public static Button Button(string text, string style, RoutedEventHandler click = null)
        {
            var b = new Button { Content = text, Style = Res<Style>(style) };
            if (click != null) b.Click += click;
            return b;
        }

        public static void RoundClip(FrameworkElement el, double radius)
        {
            // The clip is rebuilt on every size change because the geometry holds fixed
            // ActualWidth and ActualHeight values. Before the first layout the element is
            // unclipped.
            el.SizeChanged += (s, e) => el.Clip = new RectangleGeometry(new Rect(0, 0, el.ActualWidth, el.ActualHeight), radius, radius);
        }

        public static Border Badge(string text, string textBrush = null, Brush background = null, Brush border = null)
        {
            var b = new Border { Style = Res<Style>("Badge"), Child = new TextBlock { Text = text, Style = Res<Style>("BadgeText") } };
            if (textBrush != null) ((TextBlock)b.Child).Foreground = Brush(textBrush);
            if (background != null) b.Background = background;
            if (border != null) b.BorderBrush = border;
            return b;
        }

        /// <summary>
        /// The order of the tests decides the label. An install record shows the installed badge
        /// with the record's version unless the product is in the subscription catalog and has an
        /// update; then it shows the update badge with the catalog version. Without a record the
        /// order is: unavailable, owned, legacy closed, then subscription products get null
        /// (callers must handle it), then free, then the paid local edition. For example, an
        /// installed product outside the catalog keeps the installed badge even when HasUpdate is
        /// true.
        /// </summary>
        public static Border StatusBadge(Product p, InstallRecord rec, bool signedIn)
        {
            Border badge;
            if (rec != null && (!p.InSubscriptionCatalog || !p.HasUpdate(rec, signedIn)))
                badge = Badge("Установлено · v" + rec.Version, "Teal",
                    new SolidColorBrush(Color.FromArgb(192, 7, 28, 26)),
                    new SolidColorBrush(Color.FromArgb(144, 94, 234, 212)));
            else if (rec != null) badge = Badge("Обновление · v" + p.Version, null, Brush("VioletGradient"), Brushes.Transparent);
            else if (!p.Available) badge = Badge("Пока недоступно", "Muted");
            else if (p.Access == "owned") badge = Badge(p.InSubscriptionCatalog ? "Подписка активна" : "Доступно", null, Brush("VioletGradient"), Brushes.Transparent);
            else if (p.LegacyPurchaseClosed) badge = Badge("Локальное издание", "Muted");
            else if (p.IsSubscription) return null;
            else if (p.Access == "free")
                badge = Badge("Бесплатно", "Teal", null, new SolidColorBrush(Color.FromArgb(144, 94, 234, 212)));
            else badge = Badge("Локальное издание", "Gold", null, new SolidColorBrush(Color.FromArgb(153, 242, 200, 121)));
            // Overrides any margin that the Badge style sets.
            badge.Margin = new Thickness(0);
            return badge;
        }

        public static Border AddonPill(Product a, InstallRecord rec, bool signedIn)
        {
            // byLicense flags an installed subscription add-on whose access is not confirmed. When
            // signed in this comes from Owned; when signed out it comes from the local GameLicense
            // state. It takes priority over every other label.
            var byLicense = rec != null && a.IsSubscription && (signedIn
                ? !a.Owned
                : GameLicense.State(a.Slug) != LicenseState.Active);
            string text;
            if (byLicense) text = "подписка не подтверждена";
            else if (rec != null) text = (a.HasUpdate(rec, signedIn) && a.Available) ? "есть обновление" : "стоит в игре";
            else if (!a.Available) text = "пока недоступно";
            else if (a.Owned) text = a.IsSubscription ? "подписка активна" : "доступно";
            else if (a.LegacyPurchaseClosed) text = "локальное издание";
            else text = a.IsSubscription ? "" : a.PriceText;
            // Text colour: Gold for an unconfirmed license, Teal when installed, Violet2
            // otherwise.
            var b = Badge("✦  " + a.PartName + (text == "" ? "" : " · " + text),
                byLicense ? "Gold" : rec != null ? "Teal" : "Violet2",
                new SolidColorBrush(Color.FromArgb(176, 27, 17, 51)),
                new SolidColorBrush(Color.FromArgb(115, 201, 166, 255)));
            b.Margin = new Thickness(0);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            ((TextBlock)b.Child).TextWrapping = TextWrapping.Wrap;
            return b;
        }

        public static Border OverlayCard(UIElement content, double width)
        {
            return new Border
            {
                Width = width,
                CornerRadius = new CornerRadius(24),
                Background = new LinearGradientBrush(Color.FromRgb(23, 17, 42), Color.FromRgb(14, 11, 24), 90),
                BorderBrush = Brush("LineStrong"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(34, 30, 34, 30),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(155, 107, 255), BlurRadius = 70, ShadowDepth = 0, Opacity = 0.35 },
                Child = content,
            };
        }

        /// <summary>
        /// Each child fades in and slides up 22 pixels, starting startMs after the call and stepMs
        /// after the previous child. With the defaults the third child begins at 80 + 70·2 = 220
        /// ms. Opacity is set to 0 first so children do not show before their BeginTime. Children
        /// added later are not animated.
        /// </summary>
        public static void Stagger(Panel panel, int startMs = 80, int stepMs = 70)
        {
            var i = 0;
            foreach (UIElement child in panel.Children)
            {
                child.Opacity = 0;
                var tt = new TranslateTransform(0, 22);
                child.RenderTransform = tt;
                var begin = TimeSpan.FromMilliseconds(startMs + stepMs * i++);
                child.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(420)) { BeginTime = begin, EasingFunction = Ease });
                tt.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(520)) { BeginTime = begin, EasingFunction = Ease });
            }
        }

        /// <summary>
        /// Keyed by the cover string plus the decode width, so one cover at two widths is decoded
        /// twice. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> CoverCache = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Returns null for an empty cover, for any exception, or for a download over 8 MiB.
        /// </summary>
        public static async Task<ImageSource> Cover(Api api, string cover, int decode = 1100)
        {
            if (string.IsNullOrEmpty(cover)) return null;
            var key = cover + "@" + decode;
            if (CoverCache.TryGetValue(key, out var hit)) return hit;
            try
            {
                // The cover equal to SayaPatch.Cover is decoded from an embedded resource stream
                // without any request. OnLoad reads the stream fully during EndInit, so disposing
                // it afterwards is fine.
                if (cover == SayaPatch.Cover)
                {
                    using (var ms = SayaPatch.Resource("cover"))
                    {
                        var src = new BitmapImage();
                        src.BeginInit();
                        src.CacheOption = BitmapCacheOption.OnLoad;
                        src.DecodePixelWidth = decode;
                        src.StreamSource = ms;
                        src.EndInit();
                        // Freezing makes the bitmap usable across threads, so the cache can hand
                        // out the same instance.
                        src.Freeze();
                        CoverCache[key] = src;
                        return src;
                    }
                }
                var url = api.Resolve(cover);
                string name;
                // The file name is the lowercase hex SHA-1 of the absolute URL, 40 characters,
                // plus the URL's extension, so each distinct URL maps to one cache file.
                using (var sha = SHA1.Create()) name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url.AbsoluteUri))).Replace("-", "").ToLowerInvariant();
                var file = Path.Combine(AppPaths.Ensure("covers"), name + Path.GetExtension(url.AbsolutePath));
                // The file is downloaded again when it is missing, empty or last written more than
                // seven days ago; otherwise the disk copy is used with no request.
                if (!File.Exists(file) || new FileInfo(file).Length == 0 || File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-7))
                {
                    // ConfigureAwait(true) resumes on the captured context, so the BitmapImage
                    // below is built on the calling thread.
                    var data = await api.Http.GetByteArrayAsync(url).ConfigureAwait(true);
                    // 8 * 1024 * 1024 = 8,388,608 bytes. A larger response is discarded and never
                    // written to disk.
                    if (data.Length > 8 * 1024 * 1024) return null;
                    File.WriteAllBytes(file, data);
                }
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = decode;
                // With OnLoad the file is read during EndInit and not held open afterwards.
                image.UriSource = new Uri(file);
                image.EndInit();
                image.Freeze();
                CoverCache[key] = image;
                return image;
            }
            catch { return null; }
        }
    }

    public sealed class ClipBorder : Border
    {
        /// <summary>
        /// The clip follows only the top-left corner radius, capped at half the smaller rendered
        /// side. For example, radius 24 on a 30×100 element gives min(24, 15) = 15. RenderSize is
        /// used, not layoutSlotSize.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            var radius = Math.Min(CornerRadius.TopLeft, Math.Min(RenderSize.Width, RenderSize.Height) / 2);
            var geo = new RectangleGeometry(new Rect(RenderSize), radius, radius);
            geo.Freeze();
            return geo;
        }
    }

    /// <summary>
    /// A centered message panel at most 520 wide. Each button appears only when its label is given,
    /// and a null callback makes that button do nothing.
    /// </summary>
    public sealed class MessageView : Grid
    {
        public MessageView(string title, string text, string action = null, Action onAction = null, string other = null, Action onOther = null)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 };
            var head = Ui.Text(title, "H2");
            head.TextAlignment = TextAlignment.Center;
            stack.Children.Add(head);
            var body = Ui.Text(text, "Body");
            body.TextAlignment = TextAlignment.Center;
            body.Margin = new Thickness(0, 12, 0, 22);
            stack.Children.Add(body);
            if (action != null)
            {
                var btn = Ui.Button(action, "GlowButton", (s, e) => onAction?.Invoke());
                btn.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(btn);
            }
            if (other != null)
            {
                var btn = Ui.Button(other, "GhostButton", (s, e) => onOther?.Invoke());
                btn.HorizontalAlignment = HorizontalAlignment.Center;
                btn.Margin = new Thickness(0, 10, 0, 0);
                stack.Children.Add(btn);
            }
            Children.Add(stack);
        }
    }

    /// <summary>
    /// When busy text is given, clicking the action turns the card into a progress message, hides
    /// the buttons, sets OverlayLocked and BusyMessage on the host, and then calls onAction inside
    /// the click handler.
    /// </summary>
    public sealed class ConfirmOverlay : ContentControl
    {
        public ConfirmOverlay(MainWindow host, string title, string text, string action, Action onAction, string busy = null)
        {
            var stack = new StackPanel();
            var head = Ui.Text(title, "H2");
            stack.Children.Add(head);
            var body = Ui.Text(text);
            body.Margin = new Thickness(0, 12, 0, 24);
            stack.Children.Add(body);
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = Ui.Button("Отмена", "GhostButton", (s, e) => host.CloseOverlay());
            cancel.Margin = new Thickness(0, 0, 12, 0);
            row.Children.Add(cancel);
            row.Children.Add(Ui.Button(action, "GlowButton", (s, e) =>
            {
                // Disabling the row first keeps the action from being triggered twice.
                row.IsEnabled = false;
                if (busy != null)
                {
                    head.Text = busy;
                    body.Text = "Не закрывай установщик. Для больших пакетов это займёт до пары минут.";
                    row.Visibility = Visibility.Collapsed;
                    host.OverlayLocked = true;
                    host.BusyMessage = busy + ". Дождись окончания: прерванное удаление оставит часть файлов на месте.";
                }
                onAction();
            }));
            stack.Children.Add(row);
            Content = Ui.OverlayCard(stack, 480);
            Focusable = false;
        }
    }
}

/*
 * Builds the scrollable catalog page of voiceover products. The constructor picks the products to
 * show, places one card per product in a grid with available products first, and staggers the
 * cards as they appear. Card stacks each tile from layers: a fallback gradient, the cover image, a
 * darkening scrim, badges, a text block and an arrow, all inside a rounded clipped frame. That
 * frame is wrapped in a button that opens the product. One hover closure animates transforms and
 * brushes captured from those layers, while LoadCover fills in the image later and fades it in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    // Каталог
    public sealed class CatalogView : ScrollViewer
    {
        public CatalogView(MainWindow host)
        {
            // Turning off horizontal scrolling makes the content measure to the viewport width, so
            // MaxWidth below and the grid columns follow the window.
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Focusable = false;
            var s = new StackPanel { MaxWidth = 1120, Margin = new Thickness(40, 34, 40, 40) };
            s.Children.Add(Ui.Text("КАТАЛОГ ОЗВУЧЕК", "Eyebrow"));
            var h1 = new TextBlock { Style = Ui.Res<Style>("H1"), Margin = new Thickness(0, 10, 0, 0) };
            h1.Inlines.Add(new Run("Оживляем игры "));
            h1.Inlines.Add(new Run("русским голосом") { Foreground = Ui.Brush("BrandGradient") });
            s.Children.Add(h1);
            var sub = Ui.Text("Каталог уже готовых патчей с русской озвучкой, текстом и улучшенной графикой через DLSS 5.", "Body");
            sub.Margin = new Thickness(0, 12, 0, 22);
            s.Children.Add(sub);
            // Shows only subscription-catalog products that are not graphics ones. ToList runs the
            // filter once, so Count and the later ordering use the same snapshot.
            var shown = host.Products.Where(p => p.InSubscriptionCatalog && !p.IsGraphics).ToList();
            if (shown.Count == 0)
            {
                s.Children.Add(Ui.Text("Каталог пока пуст. Загляни позже.", "Body"));
            }
            else
            {
                // A single product gets one full-width column, and anything more gets two. For
                // example, three products make two rows with one empty cell. The -10 side margins
                // cancel each card's 10px margin so card edges line up with the header text.
                var grid = new UniformGrid { Columns = shown.Count == 1 ? 1 : 2, Margin = new Thickness(-10, 0, -10, 0) };
                // Ordering on a bool puts Available == true first. OrderByDescending is stable, so
                // each group keeps its source order.
                foreach (var p in shown.OrderByDescending(x => x.Available))
                {
                    grid.Children.Add(Card(host, p));
                }
                s.Children.Add(grid);
                Ui.Stagger(grid, 160, 110);
            }
            Content = s;
        }

        // Карточка озвучки: фоновое изображение (object-fit: cover — заполняет без растягивания),
        // бейджи возраста и статуса, список дополнений.
        static UIElement Card(MainWindow host, Product p)
        {
            var installed = host.Installs.Find(p.Slug);
            var img = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The card rests at 1.04 rather than 1.0, and hover animates between 1.04 and 1.10.
            // The origin at 35% height keeps the upper part of the cover steadier while it zooms.
            var zoom = new ScaleTransform(1.04, 1.04);
            img.RenderTransform = zoom;
            img.RenderTransformOrigin = new Point(0.5, 0.35);
            // The image stays invisible until LoadCover sets a source and fades it in. If loading
            // yields nothing, the dim gradient behind it remains the visible background.
            img.Opacity = 0;
            LoadCover(host, p, img);
            var dim = new Border { Background = new LinearGradientBrush(Color.FromRgb(36, 22, 69), Color.FromRgb(14, 11, 24), 60) };
            // At 90 degrees the gradient runs top to bottom. It is light near the top (alpha 48,
            // then 16) and almost opaque at the bottom (242), so the text block anchored there
            // stays readable.
            var scrim = new Border
            {
                Background = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(48, 7, 6, 12), 0),
                    new GradientStop(Color.FromArgb(16, 7, 6, 12), 0.35),
                    new GradientStop(Color.FromArgb(242, 7, 6, 12), 1),
                }, 90),
            };

            var badges = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18, 18, 0, 0) };
            if (p.Age != "")
            {
                badges.Children.Add(Ui.Badge(p.Age, "Gold", null, new SolidColorBrush(Color.FromArgb(153, 242, 200, 121))));
            }
            badges.Children.Add(Ui.Badge(p.Badge));
            // StatusBadge can return null, and then no top-right badge is added. Whether a session
            // exists is passed as a bool.
            var installedBadge = Ui.StatusBadge(p, installed, host.Api.Session != null);
            if (installedBadge != null)
            {
                installedBadge.HorizontalAlignment = HorizontalAlignment.Right;
                installedBadge.VerticalAlignment = VerticalAlignment.Top;
                installedBadge.Margin = new Thickness(0, 18, 18, 0);
            }

            // The right margin of 86 keeps text clear of the arrow button, which takes 46 width
            // plus a 22 margin, so 68, leaving an 18 gap.
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 0, 86, 22) };
            info.Children.Add(Ui.Text(p.Kind.ToUpperInvariant(), "Eyebrow", 11.5));
            var title = Ui.Text(p.Title, "H2", 26, null, null);
            title.Margin = new Thickness(0, 6, 0, 0);
            info.Children.Add(title);
            if (p.AltTitle != "")
            {
                info.Children.Add(Ui.Text(p.AltTitle, "Body", 14));
            }
            // Empty parts are filtered out before joining. For example, versions ["1.0","1.1"]
            // give "для версии 1.0, 1.1  ·  " followed by the size. No versions leaves only the
            // size, and if that is also empty the meta line is skipped.
            var meta = string.Join("  ·  ", new[]
            {
                p.GameVersions.Count == 0 ? "" : "для версии " + string.Join(", ", p.GameVersions),
                Fmt.Size(p.Size),
            }.Where(x => x != ""));
            if (meta != "")
            {
                var mt = Ui.Text(meta, "Body", 13);
                mt.Margin = new Thickness(0, 8, 0, 0);
                mt.Opacity = 0.85;
                info.Children.Add(mt);
            }
            // Each addon gets a pill, with its own install lookup and session flag.
            foreach (var a in host.Addons(p))
            {
                var pill = Ui.AddonPill(a, host.Installs.Find(a.Slug), host.Api.Session != null);
                pill.Margin = new Thickness(0, 10, 0, 0);
                info.Children.Add(pill);
            }

            var arrow = new Grid { Width = 46, Height = 46, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 22, 22) };
            var arrowBg = new Ellipse { Fill = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)), Stroke = Ui.Brush("Line"), StrokeThickness = 1 };
            arrow.Children.Add(arrowBg);
            var arrowMove = new TranslateTransform();
            // The hover closure reaches this Path as arrow.Children[1], so it must stay the second
            // child after arrowBg.
            arrow.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,6 H13 M8,1 L13,6 L8,11"),
                Stroke = Ui.Brush("Ink"),
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = arrowMove,
            });

            var frame = new Border { CornerRadius = new CornerRadius(22), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1) };
            // Child order sets the z-order: fallback gradient at the bottom, then image, scrim,
            // badges, optional status badge, info, and the arrow on top.
            var grid = new Grid();
            grid.Children.Add(dim);
            grid.Children.Add(img);
            grid.Children.Add(scrim);
            grid.Children.Add(badges);
            if (installedBadge != null)
            {
                grid.Children.Add(installedBadge);
            }
            grid.Children.Add(info);
            grid.Children.Add(arrow);
            // The clip keeps the zoomed image inside the rounded corners. frame sits outside this
            // clipped grid, in heroTile, so its 1px border is not cut off.
            Ui.RoundClip(grid, 22);
            var glow = new DropShadowEffect { Color = Color.FromRgb(155, 107, 255), BlurRadius = 46, ShadowDepth = 0, Opacity = 0 };
            var lift = new TranslateTransform();
            // The glow and the lift go on the outer tile rather than the clipped grid, so the
            // shadow can spread past the corners.
            var heroTile = new Grid { Height = 330, Margin = new Thickness(10), Effect = glow, RenderTransform = lift };
            heroTile.Children.Add(new Border { CornerRadius = new CornerRadius(22), Background = Ui.Brush("CardSolid") });
            heroTile.Children.Add(grid);
            heroTile.Children.Add(frame);
            var b = new Button { Style = Ui.Res<Style>("BareButton"), Content = heroTile };
            b.Click += (s, e) => host.ShowProduct(p);
            // Zooming in takes 900ms and zooming out 500ms. Each BeginAnimation replaces the
            // running one and starts from the current value, so a quick enter and leave reverses
            // smoothly.
            Action<bool> hover = on =>
            {
                var d = TimeSpan.FromMilliseconds(on ? 900 : 500);
                zoom.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(on ? 1.10 : 1.04, d) { EasingFunction = Ui.Ease });
                zoom.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(on ? 1.10 : 1.04, d) { EasingFunction = Ui.Ease });
                glow.BeginAnimation(DropShadowEffect.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(on ? 0.55 : 0, TimeSpan.FromMilliseconds(320)));
                lift.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(on ? -5 : 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = Ui.Ease });
                arrowMove.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(on ? 3 : 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = Ui.Ease });
                frame.BorderBrush = on ? new SolidColorBrush(Color.FromArgb(115, 242, 200, 121)) : Ui.Brush("Line");
                arrowBg.Fill = on ? Ui.Brush("GoldGradient") : new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
                ((System.Windows.Shapes.Path)arrow.Children[1]).Stroke = on ? new SolidColorBrush(Color.FromRgb(23, 15, 5)) : Ui.Brush("Ink");
            };
            b.MouseEnter += (s, e) => hover(true);
            b.MouseLeave += (s, e) => hover(false);
            return b;
        }
        /// <summary>
        /// If Ui.Cover returns null, the method returns early and the image keeps Opacity 0.
        /// </summary>
        static async void LoadCover(MainWindow host, Product p, Image image)
        {
            var src = await Ui.Cover(host.Api, p.Cover, 1100);
            if (src == null)
            {
                return;
            }
            image.Source = src;
            // Fades from the current opacity of 0 up to 1 over 500ms once the source is set.
            image.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(500)));
        }
    }
}

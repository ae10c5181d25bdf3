using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    /// <summary>Before/after images split by a divider the user drags.</summary>
    public sealed class CompareSlider : Grid
    {
        /// <summary>The divider's place, 0 (all after) to 100 (all before). Hint animates it.</summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(CompareSlider),
            new PropertyMetadata(50.0, (d, e) => ((CompareSlider)d).Place()));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private readonly Image _before = Picture();
        private readonly Image _after = Picture();
        /// <summary>Images, divider and labels: hidden until both images arrive, then faded in together.</summary>
        private readonly Grid _scene = new Grid { Opacity = 0 };
        private readonly RectangleGeometry _cut = new RectangleGeometry();
        private readonly TranslateTransform _move = new TranslateTransform();

        public CompareSlider(Product product, UIElement badge, UIElement corner, bool large)
        {
            // The normal slider plus the 27 px help line under it fills the main product's 400 px
            // media block; the large one is 16:9 at the overlay's 960 px width.
            Height = large ? 540 : 372;
            Cursor = Cursors.SizeWE;

            // The before image lies over the after one and is cut at the divider. The cut goes on a
            // stretched box, not on the image: UniformToFill may place the image wider than the slot.
            var beforeBox = new Grid { Clip = _cut };
            beforeBox.Children.Add(_before);
            _scene.Children.Add(_after);
            _scene.Children.Add(beforeBox);

            // The divider is 42 px wide and centred on x by the -21 margin, so one transform moves
            // the line and its handle together.
            var divider = new Grid { Width = 42, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-21, 0, 0, 0), RenderTransform = _move };
            divider.Children.Add(new Border { Width = 2, Background = Ui.Brush("Ink"), Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = 0.6 } });
            var handle = new Grid { Width = 42, Height = 42, VerticalAlignment = VerticalAlignment.Center };
            handle.Children.Add(new Ellipse { Fill = Ui.Brush("Ink"), Effect = new DropShadowEffect { Color = Color.FromRgb(155, 107, 255), BlurRadius = 22, ShadowDepth = 0, Opacity = 0.7 } });
            handle.Children.Add(Stroke("M5,0 L0,5 L5,10 M15,0 L20,5 L15,10", new SolidColorBrush(Color.FromRgb(23, 15, 5))));
            divider.Children.Add(handle);
            _scene.Children.Add(divider);
            _scene.Children.Add(Label(product.BeforeLabel, HorizontalAlignment.Left));
            _scene.Children.Add(Label(product.AfterLabel, HorizontalAlignment.Right));

            var band = new Grid();
            band.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromRgb(0x24, 0x16, 0x45), Color.FromRgb(0x0E, 0x0B, 0x18), 60) });
            band.Children.Add(_scene);
            band.Children.Add(new Border { Child = badge, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18, 18, 0, 0) });
            band.Children.Add(new Border { Child = corner, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 14, 14, 0) });
            Ui.RoundClip(band, 22);
            Children.Add(band);
            // The outline sits outside the clipped band, so the clip does not cut its stroke.
            Children.Add(new Border { CornerRadius = new CornerRadius(22), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1) });

            SizeChanged += (s, e) => Place();
        }

        private static Image Picture()
        {
            return new Image { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        private static Path Stroke(string data, Brush brush)
        {
            return new Path
            {
                Data = Geometry.Parse(data),
                Stroke = brush,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        private static Border Label(string text, HorizontalAlignment side)
        {
            var label = Ui.Badge(text, null, new SolidColorBrush(Color.FromArgb(0xC0, 7, 6, 12)), Ui.Brush("Line"));
            label.HorizontalAlignment = side;
            label.VerticalAlignment = VerticalAlignment.Bottom;
            label.Margin = new Thickness(18);
            return label;
        }

        /// <summary>Moves the cut and the divider to Value's place across the current width.</summary>
        private void Place()
        {
            var x = ActualWidth * Value / 100;
            _cut.Rect = new Rect(0, 0, x, ActualHeight);
            _move.X = x;
        }

        /// <summary>A small round button drawing <paramref name="pathData"/>; it calls <paramref name="action"/> on click.</summary>
        public static Button CornerButton(string pathData, string tooltip, Action action)
        {
            var ring = new Ellipse { Fill = new SolidColorBrush(Color.FromArgb(0xB0, 7, 6, 12)), Stroke = Ui.Brush("Line"), StrokeThickness = 1 };
            var face = new Grid { Width = 38, Height = 38 };
            face.Children.Add(ring);
            face.Children.Add(Stroke(pathData, Ui.Brush("Ink")));
            var b = new Button { Style = Ui.Res<Style>("BareButton"), Content = face, ToolTip = tooltip };
            AutomationProperties.SetName(b, tooltip);
            b.Click += (s, e) => action();
            b.MouseEnter += (s, e) => ring.Stroke = Ui.Brush("Violet2");
            b.MouseLeave += (s, e) => ring.Stroke = Ui.Brush("Line");
            return b;
        }

        /// <summary>
        /// Loads both images and fades them in; done(true) once both arrive, done(false) when either
        /// can't be had (the slider then stays an empty gradient).
        /// </summary>
        public async void Load(Api api, Product product, int decodeWidth, Action<bool> done)
        {
            // Both start at once. Ui.Cover resumes on the UI thread, so its cache needs no lock.
            var before = Ui.Cover(api, product.CompareBefore, decodeWidth);
            var after = Ui.Cover(api, product.CompareAfter, decodeWidth);
            ImageSource b = await before, a = await after;
            if (b == null || a == null)
            {
                done(false);
                return;
            }
            _before.Source = b;
            _after.Source = a;
            _scene.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(600)));
            done(true);
        }

        /// <summary>The one-time demonstration: the divider swings left, right and back over 1.6 s.</summary>
        public void Hint()
        {
            var from = Value;
            var swing = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1600), FillBehavior = FillBehavior.Stop };
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            swing.KeyFrames.Add(new EasingDoubleKeyFrame(Math.Max(0, from - 15), KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(450)), ease));
            swing.KeyFrames.Add(new EasingDoubleKeyFrame(Math.Min(100, from + 15), KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1100)), ease));
            // It ends on the base value, so dropping the animation (FillBehavior.Stop) does not jump.
            swing.KeyFrames.Add(new EasingDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600)), ease));
            BeginAnimation(ValueProperty, swing);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A click on the corner button never gets here: the button handles its own press.
            base.OnMouseLeftButtonDown(e);
            CaptureMouse();
            Drag(e);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured)
            {
                Drag(e);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        private void Drag(MouseEventArgs e)
        {
            if (ActualWidth <= 0)
            {
                return;
            }
            // The hint's animation would override a plain set, so the reader's hand takes over from it.
            BeginAnimation(ValueProperty, null);
            Value = Math.Max(0, Math.Min(100, e.GetPosition(this).X / ActualWidth * 100));
        }
    }

    /// <summary>The comparison enlarged over the window.</summary>
    public sealed class CompareOverlay : ContentControl
    {
        public CompareOverlay(MainWindow host, Product product, double value)
        {
            var slider = new CompareSlider(product, Ui.Badge(product.Badge),
                CompareSlider.CornerButton("M 1,1 L 13,13 M 13,1 L 1,13", "Закрыть", host.CloseOverlay), true)
            {
                Width = 960,
                Value = value,
                Effect = new DropShadowEffect { Color = Color.FromRgb(155, 107, 255), BlurRadius = 70, ShadowDepth = 0, Opacity = 0.35 },
            };
            var frame = new Grid();
            frame.Children.Add(slider);
            slider.Load(host.Api, product, 1600, ok =>
            {
                if (!ok)
                {
                    var note = Ui.Text("Не удалось загрузить изображения для сравнения.", "Body", 15);
                    note.HorizontalAlignment = HorizontalAlignment.Center;
                    note.VerticalAlignment = VerticalAlignment.Center;
                    frame.Children.Add(note);
                }
            });
            Content = frame;
            Focusable = false;
        }
    }
}

/*
 * Builds the poll voting view: each VoteCard renders one PollGame with a poster, a title and a
 * vote button, and VoteGrid places the cards in a fixed column grid. A card's look is recomputed
 * only in Draw, from Wanted (the pending choice, when set) and the server's Voted and Votes, so
 * the owner sets Wanted and then calls Draw. The grid lays out and numbers tab stops from its own
 * _order list, and Reorder swaps that list for a permutation of the same cards and slides each
 * moved card from its old slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>
    /// One poll card with a vote toggle. Wanted, when set, overrides the server's Voted;
    /// a selected card gets the gold rim and a dark check icon.
    /// </summary>
    internal sealed class VoteCard : Border
    {
        /// <summary>
        /// Shared by every card and frozen, so one immutable instance serves all of them; arguments
        /// are alpha first, then red, green, blue.
        /// </summary>
        private static readonly Brush Rim       = Frozen(140, 242, 200, 121);
        private static readonly Brush RimHover  = Frozen(102, 201, 166, 255);
        private static readonly Brush Fill      = Frozen(184, 22, 16, 36);
        private static readonly Brush FillHover = Frozen(224, 36, 26, 62);
        private static readonly Brush Dark      = Frozen(255, 23, 15, 5);
        private const double Pad = 10;

        private static Brush Frozen(byte a, byte r, byte g, byte b)
        {
            var c = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            c.Freeze();
            return c;
        }

        public PollGame Game;
        public bool? Wanted;
        public readonly Button Button;
        private readonly Grid _poster = new Grid();
        /// <summary>
        /// Starts transparent; Show fades it in once a source arrives, so until then only the tint
        /// behind it shows.
        /// </summary>
        private readonly Image _image = new Image
        {
            Stretch             = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            Opacity             = 0
        };
        private readonly ScaleTransform _zoom = new ScaleTransform(1, 1);
        private readonly Border _badge;
        private readonly TextBlock _label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        private readonly Path _icon = new Path
        {
            StrokeThickness  = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap   = PenLineCap.Round,
            StrokeLineJoin     = PenLineJoin.Round,
            VerticalAlignment  = VerticalAlignment.Center,
            Margin             = new Thickness(0, 0, 8, 0)
        };

        /// <summary>
        /// Nothing here calls Draw, so background, rim, label, icon and badge stay unset until the
        /// owner calls it.
        /// </summary>
        public VoteCard(PollGame game, Action<VoteCard> vote)
        {
            Game            = game;
            CornerRadius    = new CornerRadius(18);
            BorderThickness = new Thickness(1);
            Padding         = new Thickness(Pad, Pad, Pad, 12);

            // poster over a purple tint, with votes stamped bottom-right
            _poster.Background = new LinearGradientBrush(
                Color.FromRgb(0x24, 0x1A, 0x3D), Color.FromRgb(0x12, 0x0C, 0x1E), 60);
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            _image.RenderTransform       = _zoom;
            _image.RenderTransformOrigin = new Point(0.5, 0.5);
            _poster.Children.Add(_image);

            _badge = Ui.Badge("", null, Frozen(0xD0, 7, 6, 12), Frozen(0x40, 255, 255, 255));
            _badge.Margin              = new Thickness(0, 0, 9, 9);
            _badge.HorizontalAlignment = HorizontalAlignment.Right;
            _badge.VerticalAlignment   = VerticalAlignment.Bottom;
            _poster.Children.Add(_badge);

            Ui.RoundClip(_poster, 12);

            var title = new TextBlock
            {
                Text = game.Title, FontSize = 14.5, FontWeight = FontWeights.Bold,
                Foreground = Ui.Brush("Ink"), TextWrapping = TextWrapping.Wrap,
                LineHeight = 19, MinHeight = 38, Margin = new Thickness(3, 12, 3, 12),
                ToolTip = game.Title
            };

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(_icon);
            content.Children.Add(_label);
            Button = new Button { Style = Ui.Res<Style>("VoteButton"), Content = content };
            // The click only hands this card to the callback; setting Wanted and redrawing are
            // left to the receiver.
            Button.Click += delegate { vote(this); };

            var panel = new DockPanel();
            DockPanel.SetDock(_poster, Dock.Top);
            DockPanel.SetDock(Button,  Dock.Bottom);
            panel.Children.Add(_poster);
            panel.Children.Add(Button);
            panel.Children.Add(title);     // last child takes the remaining middle region
            Child = panel;

            // Draw picks the fill and rim from IsMouseOver, hence the redraw on enter and leave.
            MouseEnter += delegate { Zoom(1.045, 700); Draw(); };
            MouseLeave += delegate { Zoom(1.0,   450); Draw(); };
        }

        private void Zoom(double to, int ms)
        {
            // One animation drives both axes so the scale stays uniform; starting a new one
            // replaces any zoom still running.
            var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = Ui.Ease };
            _zoom.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            _zoom.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }

        /// <summary>Sizes the poster at 2:3 for the given card width.</summary>
        public void Fit(double width)
        {
            // Subtracts both side paddings and the 1px border on each side, then takes 1.5 times
            // that; a 200px card gives (200 - 20 - 2) * 1.5 = 267. Narrow widths clamp to 0.
            _poster.Height = Math.Max(0, Math.Round((width - Pad * 2 - 2) * 1.5));
        }

        public void Show(ImageSource src)
        {
            _image.Source = src;
            // With no From value the fade runs from the current opacity, which is 0 on first load.
            _image.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(400)));
        }

        public void Draw()
        {
            // Votes already includes this user's vote when Voted is true, so it is removed and
            // re-added only if the card is on; with Votes 5, Voted true and Wanted false, the
            // badge shows 4. The clamp stops the count going below 0.
            bool on = Wanted ?? Game.Voted;
            int count = Math.Max(0, Game.Votes + (on ? 1 : 0) - (Game.Voted ? 1 : 0));

            Background  = IsMouseOver ? FillHover : Fill;
            BorderBrush = on ? Rim : (IsMouseOver ? RimHover : Ui.Brush("Line"));
            Button.Tag  = on ? "on" : "";
            _label.Text = on ? "Голос отдан" : "Голосовать";
            _icon.Data  = Geometry.Parse(on ? "M0,6 L4.5,10.5 L13,1.5" : "M6,12 V1 M1,5.5 L6,0.8 L11,5.5");
            _icon.Stroke = on ? Dark : Ui.Brush("Ink");
            AutomationProperties.SetName(Button, (on ? "Забрать голос за " : "Голосовать за ") + Game.Title);

            _badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Relies on the badge's child being a TextBlock; the cast throws otherwise.
            var b = (TextBlock)_badge.Child;
            b.Text       = Votes(count);
            b.Foreground = on ? Ui.Brush("Gold") : Ui.Brush("Ink");
        }

        private static string Votes(int n)
        {
            // Chooses the Russian plural form: last digit 1 except 11 takes the first form (21
            // does), last digit 2 to 4 except 12 to 14 takes the second (22, not 12), and all else
            // takes the third.
            int m10 = n % 10, m100 = n % 100;
            return n + " " + (m10 == 1 && m100 != 11 ? "голос"
                            : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "голоса"
                            : "голосов");
        }
    }

    /// <summary>
    /// Poll grid: 5 columns, 4 below 1000px, arranged in code. Cards are kept and
    /// reordered rather than rebuilt, so their state survives a new ranking.
    /// </summary>
    internal sealed class VoteGrid : Panel
    {
        private const double Gap = 18;
        /// <summary>
        /// Layout and tab order follow this list, not the order of Children; Reorder replaces it.
        /// </summary>
        private List<VoteCard> _order = new List<VoteCard>();

        public VoteGrid()
        {
            KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Local);
        }

        public void Clear() { _order.Clear(); Children.Clear(); }

        public void Add(VoteCard card)
        {
            card.Button.TabIndex = _order.Count;          // Tab walks the grid row-major
            _order.Add(card);
            Children.Add(card);
        }

        private static int Columns(double width) { return width < 1000 ? 4 : 5; }

        private List<VoteCard> Shown()
        {
            // Collapsed cards are dropped, so the remaining cards close up with no empty slots.
            return _order.Where(c => c.Visibility != Visibility.Collapsed).ToList();
        }

        protected override Size MeasureOverride(Size available)
        {
            // An unbounded width falls back to 1120, which gives five columns of (1120 - 4 * 18) /
            // 5 = 209.6px.
            double w = double.IsInfinity(available.Width) ? 1120 : available.Width;
            int cols = Columns(w);
            double cellW = Math.Max(1, (w - Gap * (cols - 1)) / cols);

            // Row height is the tallest card; rows count only the visible cards.
            double cellH = 0;
            // Collapsed cards are measured too, but they measure to zero height and so never raise
            // the row height.
            foreach (VoteCard c in InternalChildren)
            {
                c.Fit(cellW);
                c.Measure(new Size(cellW, double.PositiveInfinity));
                cellH = Math.Max(cellH, c.DesiredSize.Height);
            }
            // Ceiling division: 11 visible cards in 5 columns make 3 rows.
            int rows = (Shown().Count + cols - 1) / cols;
            // No gap below the last row; with no visible cards the -Gap result clamps to 0.
            return new Size(w, Math.Max(0, rows * (cellH + Gap) - Gap));
        }

        protected override Size ArrangeOverride(Size size)
        {
            int cols = Columns(size.Width);
            int i = 0;
            double cellW = Math.Max(1, (size.Width - Gap * (cols - 1)) / cols);
            double cellH = InternalChildren.Cast<UIElement>()
                .Select(c => c.DesiredSize.Height).DefaultIfEmpty(0).Max();
            // Visible position i maps to column i % cols and row i / cols.
            foreach (VoteCard c in Shown())
            {
                c.Arrange(new Rect(i % cols * (cellW + Gap), i / cols * (cellH + Gap), cellW, cellH));
                i++;
            }
            return size;
        }

        /// <summary>
        /// Permutes the children to match the given order. Each visible card glides from
        /// its old slot to its new one: after the layout pass it rests at the new slot, so
        /// the slide is a render offset animated back to 0. Cards climbing more than one
        /// place are raised during the trip.
        /// </summary>
        public void Reorder(List<VoteCard> order)
        {
            // Only a permutation of the same cards is handled; a different count or an unchanged
            // order is ignored.
            if (order.Count != _order.Count || order.SequenceEqual(_order)) return;

            var old  = _order.Select((c, i) => new { c, i }).ToDictionary(x => x.c, x => x.i);
            // Start points include any translate still running, so a card interrupted mid-glide
            // continues from where it is drawn.
            var from = Shown().ToDictionary(c => c, c => VisualTreeHelper.GetOffset(c) + Shift(c));

            _order = order;
            for (int i = 0; i < order.Count; i++) order[i].Button.TabIndex = i;
            // _order changed without Children changing, so measure must be invalidated; the
            // synchronous UpdateLayout then lets GetOffset below read the new slots.
            InvalidateMeasure();
            UpdateLayout();                          // cards now rest at their NEW slots
            if (!SystemParameters.ClientAreaAnimation) return;     // reduced motion: snap

            for (int i = 0; i < order.Count; i++)
            {
                VoteCard card = order[i];
                Vector was;
                if (!from.TryGetValue(card, out was)) continue;    // just revealed

                // The transform starts at old slot minus new slot and animates to 0, so the card
                // appears to travel from where it was; moves under half a pixel are skipped.
                Vector delta = was - VisualTreeHelper.GetOffset(card);
                if (Math.Abs(delta.X) < 0.5 && Math.Abs(delta.Y) < 0.5) continue;

                // Climbing means rising more than one place: from position 5 to 2 climbs, from 3
                // to 2 does not.
                bool climbing = old[card] > i + 1;
                var move = new TranslateTransform();
                card.RenderTransform = move;
                if (climbing) Panel.SetZIndex(card, 2);          // pass OVER its rivals

                TimeSpan t = TimeSpan.FromMilliseconds(climbing ? 900 : 600);
                var settle = new DoubleAnimation(delta.X, 0, t) { EasingFunction = Ui.Ease };
                // Resets the transform and z-order once the card lands, unless a later Reorder
                // already gave it a new transform.
                settle.Completed += delegate
                {
                    if (card.RenderTransform != move) return;      // another move took over
                    card.RenderTransform = Transform.Identity;
                    Panel.SetZIndex(card, 0);
                };

                // The X animation's completion hands the card back to the grid.
                move.BeginAnimation(TranslateTransform.XProperty, settle);
                // Same duration as the X animation, so both axes land together and the X
                // completion stands for both.
                move.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(delta.Y, 0, t) { EasingFunction = Ui.Ease });
            }
        }

        private static Vector Shift(UIElement el)
        {
            var t = el.RenderTransform as TranslateTransform;
            return t == null ? new Vector(0, 0) : new Vector(t.X, t.Y);
        }
    }
}

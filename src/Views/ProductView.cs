/*
 * Builds a scrollable page for one catalog product, followed by one section for each companion,
 * and keeps the page positioned while the reader moves around it. The constructor fills the
 * two-column header and registers each companion section in _sections by slug. The pills in the
 * right column call Glide, which animates a private dependency property whose change callback
 * moves the scroll offset; a wheel turn or a press on a scroll bar ends the glide. On the first
 * Loaded event the page restores a saved offset or jumps to a focused companion, then marks itself
 * placed so Again can carry the live offset into a rebuilt page. Comparison sliders join _sliders
 * only once their images load, and HintSliders plays each one's demonstration once per run when
 * its middle is on screen. Each section's action card picks its buttons and hint line from
 * install, sign-in, subscription and license state, and hands every action to the host window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views;

/// <summary>
/// One product page: the product itself, then a section for each companion below it.
/// A companion's pill glides the page down to its section.
/// </summary>
public sealed class ProductView : ScrollViewer
{
	/// <summary>
	/// The owning window supplies the catalog, install records, API session, overlays, toasts and
	/// navigation; every action on this page goes through it.
	/// </summary>
	private readonly MainWindow _host;
	/// <summary>
	/// Maps each companion's slug to its section panel, for Glide and the initial focus jump; the
	/// main product has no entry, so a slug that is not here scrolls nowhere.
	/// </summary>
	private readonly Dictionary<string, FrameworkElement> _sections = new();
	/// <summary>
	/// Holds only sliders whose load succeeded, keyed by product slug, the same key the static
	/// Hinted set uses.
	/// </summary>
	private readonly Dictionary<string, CompareSlider> _sliders = new();

	/// <summary>The catalog entry this page was built for, so a refresh can rebuild from the newest copy.</summary>
	public readonly Product Product;

	/// <summary>
	/// Both focus and scroll are optional; when both are given, the Loaded handler uses scroll and
	/// ignores focus.
	/// </summary>
	public ProductView(MainWindow host, Product p, string? focus = null, double? scroll = null)
	{
		_host = host;
		Product = p;
		_focus = focus;
		_scroll = scroll;
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
		Focusable = false;

		StackPanel root = new() { MaxWidth = 1120, Margin = new Thickness(40, 22, 40, 40) };

		Button back = Ui.Button("←  Каталог", "LinkButton", (_, _) => host.ShowCatalog());
		back.HorizontalAlignment = HorizontalAlignment.Left;
		back.Padding = new Thickness(0, 6, 12, 6);
		back.FontSize = 14;
		root.Children.Add(back);

		// The same companion list drives both the pills in the right column and the sections
		// below, so pills and sections appear in the same order.
		List<Product> addons = host.Addons(p);
		StackPanel right = Right(addons);
		// The main product gets a 400-high media block and its age badge; companions below get 300
		// and an empty age, which suppresses their age badge.
		Grid main = Columns(Left(p, 400, p.Age), right);
		main.Margin = new Thickness(0, 12, 0, 0);
		root.Children.Add(main);

		// Companions sit directly under the primary product, so the page still opens on it first.
		foreach (Product addon in addons)
		{
			StackPanel section = new();
			section.Children.Add(new Border
			{
				Height = 1,
				Background = Ui.Brush("Line"),
				Margin = new Thickness(0, 38, 0, 32),
			});
			// Each companion section uses the same column split as the header, so its media lines
			// up under the main product's media.
			section.Children.Add(Columns(Left(addon, 300, ""), AddonRight(addon)));
			// A repeated slug overwrites the earlier entry, so Glide and focus would target the
			// last section with that slug.
			_sections[addon.Slug] = section;
			root.Children.Add(section);
		}

		Content = root;

		Ui.Stagger(right, 120, 60);

		// The handler detaches itself on first run, so a page that is unloaded and loaded again
		// does not jump back; the null! start lets the lambda refer to itself.
		RoutedEventHandler placed = null!;
		placed = delegate
		{
			Loaded -= placed;
			if (_scroll is double restored)
			{
				// A restored offset wins over a focus slug; Again passes one or both.
				ScrollToVerticalOffset(restored);
			}
			else if (_focus is not null && _sections.TryGetValue(_focus, out FrameworkElement? chapter))
			{
				// Top lands 30 px into the section; the divider sits 38 px down, so for a section
				// starting at 900 the page scrolls to 930 and the divider shows 8 px below the top
				// edge.
				ScrollToVerticalOffset(Top(chapter));
			}
			// Sliders that finished loading before the page was loaded were skipped by the
			// IsLoaded guard, so they are checked again here.
			HintSliders();
			// _placed turns true only after the jump has been laid out, so an earlier call to
			// Again reuses the original focus and scroll instead of an offset that is still zero.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, void () => _placed = true);
		};
		Loaded += placed;
	}

	/// <summary>
	/// False until the first layout after Loaded; Again reads it to choose between the live offset
	/// and the constructor arguments.
	/// </summary>
	private bool _placed;
	private readonly string? _focus;
	private readonly double? _scroll;

	/// <summary>
	/// Non-null only while a glide runs; the property callback scrolls only while it is set, which
	/// keeps the base value's return to 0 from jumping the page to the top.
	/// </summary>
	private DoubleAnimation? _glide;

	/// <summary>
	/// VerticalOffset is read-only on ScrollViewer and cannot be animated, so this private property
	/// is animated instead and its change callback calls ScrollToVerticalOffset.
	/// </summary>
	private static readonly DependencyProperty GlideProperty = DependencyProperty.Register(
		"Glide", typeof(double), typeof(ProductView),
		new PropertyMetadata(0.0, (d, e) => { if (((ProductView)d)._glide is not null) ((ProductView)d).ScrollToVerticalOffset((double)e.NewValue); }));

	// The slider plays its own one-time demonstration as it scrolls into view; only once per run.
	private static readonly HashSet<string> Hinted = new();

	/// <summary>Rebuilds this product's page from a refreshed catalog copy, keeping the scroll roughly where it was.</summary>
	public ProductView Again(Product fresh) => _placed
		? new ProductView(_host, fresh, scroll: VerticalOffset)
		: new ProductView(_host, fresh, focus: _focus, scroll: _scroll); // never finished loading

	/// <summary>
	/// Splits the width 46:54 around a fixed 36 px gap; for 1040 px of width, 1004 px remain,
	/// giving about 462 px on the left and 542 px on the right. The left element stays in the
	/// default column 0.
	/// </summary>
	private static Grid Columns(UIElement left, UIElement right)
	{
		Grid grid = new()
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = new GridLength(46, GridUnitType.Star) },
				new ColumnDefinition { Width = new GridLength(36) },
				new ColumnDefinition { Width = new GridLength(54, GridUnitType.Star) },
			},
		};
		Grid.SetColumn(right, 2);
		grid.Children.Add(left);
		grid.Children.Add(right);
		return grid;
	}

	/// <summary>
	/// Measures a point 30 px into the section in the content's coordinates, which is the offset
	/// that brings that point to the top of the viewport.
	/// </summary>
	private double Top(FrameworkElement section) =>
		section.TranslatePoint(new Point(0, 30), (UIElement)Content).Y;

	/// <summary>Glides the whole product page so that <paramref name="slug"/> sits near the top.</summary>
	internal void Glide(string slug)
	{
		// The main product's slug, or a slug that is not on this page, leaves the scroll where it
		// is.
		if (!_sections.TryGetValue(slug, out FrameworkElement? section))
		{
			return;
		}

		// The animation starts from the current offset, so a new glide continues from where an
		// earlier one left the page. Its target is capped at ScrollableHeight, so a last section
		// measured at 2400 on a page that scrolls to 2100 ends at 2100.
		DoubleAnimation glide = new(VerticalOffset, Math.Min(Top(section), ScrollableHeight), TimeSpan.FromMilliseconds(520))
		{
			EasingFunction = Ui.Ease,
		};
		_glide = glide;
		// Only the animation that still owns the property may end it, or retargeting mid-glide
		// would snap back to wherever the old animation stopped after a frame.
		glide.Completed += (_, _) => { if (ReferenceEquals(_glide, glide)) StopGlide(); };
		// Starting a new animation on the property replaces any glide that is still running.
		BeginAnimation(GlideProperty, glide);
	}

	/// <summary>Hands control back to the reader after the short arrival glide.</summary>
	private void StopGlide()
	{
		// Wheel turns and scroll-bar presses call this constantly, so it returns at once when no
		// glide is running.
		if (_glide is null)
		{
			return;
		}
		// The field must be cleared before the animation is removed; the removal restores the base
		// value 0, and the callback ignores that change only because _glide is already null.
		_glide = null;
		BeginAnimation(GlideProperty, null);
	}

	protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
	{
		// The wheel takes over at once, so the glide does not fight the reader's own scrolling.
		StopGlide();
		base.OnPreviewMouseWheel(e);
	}

	protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
	{
		DependencyObject? source = e.OriginalSource as DependencyObject;
		// Walks from the pressed element up to this viewer and stops the glide only when a
		// ScrollBar lies on that path; presses on pills or text leave it running.
		while (source is not null && !ReferenceEquals(source, this))
		{
			if (source is System.Windows.Controls.Primitives.ScrollBar)
			{
				StopGlide();
				break;
			}
			// VisualTreeHelper.GetParent accepts only visuals, so elements outside the visual
			// tree, such as text runs, are followed through their logical parent.
			source = source is Visual
				? System.Windows.Media.VisualTreeHelper.GetParent(source)
				: LogicalTreeHelper.GetParent(source);
		}
		base.OnPreviewMouseDown(e);
	}

	/// <summary>
	/// The left column: a comparison for this product, its scene image otherwise, then stats.
	/// </summary>
	private UIElement Left(Product product, double height, string age)
	{
		StackPanel panel = new();
		// A product with a comparison gets the slider, which can still fall back to the cover if
		// its images fail to load.
		panel.Children.Add(product.HasCompare ? Compare(product, height, age) : Cover(product, height, age));

		if (product.Stats.Count > 0)
		{
			// Places all stats in a single row with one column per stat; the negative side margins
			// cancel the cells' 6 px margins, so the outer cells line up with the media above.
			UniformGrid grid = new()
			{
				Columns = product.Stats.Count,
				Margin = new Thickness(-6, 16, -6, 0),
			};
			// Each key is a number formatted for display, and each value is the caption printed
			// under it.
			foreach (KeyValuePair<long, string> stat in product.Stats)
			{
				StackPanel cell = new();
				// White fading to lavender.
				cell.Children.Add(new TextBlock
				{
					Text = Fmt.Number(stat.Key),
					FontFamily = Ui.Res<FontFamily>("HeadFont"),
					FontSize = 24,
					FontWeight = FontWeights.ExtraBold,
					Foreground = new LinearGradientBrush(
						Colors.White, Color.FromRgb(0xC9, 0xA6, 0xFF), 0),
				});
				cell.Children.Add(Ui.Text(stat.Value, "Body", 13));
				grid.Children.Add(new Border
				{
					Margin = new Thickness(6, 0, 6, 0),
					Padding = new Thickness(16, 13, 16, 13),
					CornerRadius = new CornerRadius(16),
					Background = new SolidColorBrush(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF)),
					BorderBrush = Ui.Brush("Line"),
					BorderThickness = new Thickness(1),
					Child = cell,
				});
			}
			panel.Children.Add(grid);
		}
		return panel;
	}

	private UIElement Compare(Product product, double height, string age)
	{
		// The holder is returned at once; the load callback later either registers the slider or
		// swaps the whole holder content for the cover.
		StackPanel holder = new();

		StackPanel badge = new() { Orientation = Orientation.Horizontal };
		// Only the main product passes a non-empty age, so companion media never shows the age
		// badge.
		if (age != "")
		{
			badge.Children.Add(Ui.Badge(age, "Gold", null,
				new SolidColorBrush(Color.FromArgb(0x99, 0xF2, 0xC8, 0x79))));
		}
		badge.Children.Add(Ui.Badge(product.Badge));

		CompareSlider? slider = null;
		// The slider is declared first so the zoom button's callback can read the slider's current
		// position when clicked; the overlay opens at that same position.
		slider = new CompareSlider(product, badge,
			CompareSlider.CornerButton(
				"M 0,5 L 0,0 L 5,0 M 9,0 L 14,0 L 14,5 M 14,9 L 14,14 L 9,14 M 5,14 L 0,14 L 0,9",
				"Увеличить",
				() => _host.ShowOverlay(new CompareOverlay(_host, product, slider!.Value))),
			false);
		holder.Children.Add(slider);

		TextBlock help = Ui.Text(
			"Тяни ползунок: слева — " + product.BeforeLabel.ToLowerInvariant() + ", справа — " + product.AfterLabel + ".",
			"Body", 13);
		help.Margin = new Thickness(0, 10, 0, 0);
		help.HorizontalAlignment = HorizontalAlignment.Center;
		holder.Children.Add(help);

		// The callback decides the slider's fate: it is either added to _sliders for hinting or
		// replaced by the cover.
		slider.Load(_host.Api, product, 1100, ok =>
		{
			if (ok)
			{
				// Registering only on success means HintSliders never measures or demonstrates a
				// slider that has no images.
				_sliders[product.Slug] = slider;
				HintSliders();
			}
			else
			{
				// No comparison to show: degrade to the cover instead of an empty box.
				holder.Children.Clear();
				// Clearing first removes both the slider and its help line, so only the cover
				// remains.
				holder.Children.Add(Cover(product, height, age));
			}
		});
		return holder;
	}

	protected override void OnScrollChanged(ScrollChangedEventArgs e)
	{
		base.OnScrollChanged(e);
		// Every scroll change, including each step of a glide, checks again whether a slider has
		// come into view.
		HintSliders();
	}

	/// <summary>Plays each slider's demonstration once its middle is on screen.</summary>
	private void HintSliders()
	{
		foreach (KeyValuePair<string, CompareSlider> pair in _sliders)
		{
			// Before the page is loaded its layout is not in place, so nothing is hinted yet; the
			// Loaded handler calls this again.
			if (!IsLoaded || Hinted.Contains(pair.Key))
			{
				continue;
			}
			// The slider's vertical middle is measured against this viewer's viewport. For a
			// 400-high slider whose top is at 650 in a 700-high viewport, the middle is 850 and is
			// skipped; after scrolling 200 px it is 650 and the slider is hinted.
			double middle = pair.Value.TranslatePoint(new Point(0, pair.Value.ActualHeight / 2), this).Y;
			if (middle < 0 || middle > ActualHeight)
			{
				continue;
			}
			// Hinted is static, so a slug that has been demonstrated is not demonstrated again on
			// a rebuilt page during the same run.
			Hinted.Add(pair.Key);
			pair.Value.Hint();
		}
	}

	private UIElement Cover(Product product, double height, string age)
	{
		// The image starts fully transparent, and LoadCover fades it in; until then, or if loading
		// fails, only the gradient backdrop shows.
		Image image = new()
		{
			Stretch = Stretch.UniformToFill,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Opacity = 0,
		};
		// The scene breathes: a slow sine zoom in and out, forever.
		ScaleTransform tilt = new(1.02, 1.02);
		image.RenderTransform = tilt;
		// Scaling around a point 35% down the image makes the lower part of the scene move more
		// than the upper part.
		image.RenderTransformOrigin = new Point(0.5, 0.35);
		// The scale rises from 1.02 to 1.09 over 14 seconds and then reverses, so one full breath
		// takes 28 seconds. Keeping the scale above 1 means the filled image never shows its
		// edges.
		DoubleAnimation pulse = new(1.02, 1.09, TimeSpan.FromSeconds(14))
		{
			AutoReverse = true,
			RepeatBehavior = RepeatBehavior.Forever,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		};
		// The same animation object drives both axes, so the image scales uniformly without
		// distortion.
		tilt.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
		tilt.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
		LoadCover(product, image);

		// The layers, from back to front, are the backdrop gradient, the image, a darkening
		// gradient that grows toward the bottom, and the badges.
		Grid band = new();
		band.Children.Add(new Border
		{
			Background = new LinearGradientBrush(Color.FromRgb(0x24, 0x16, 0x45), Color.FromRgb(0x0E, 0x0B, 0x18), 60),
		});
		band.Children.Add(image);
		band.Children.Add(new Border
		{
			Background = new LinearGradientBrush(
				Color.FromArgb(0, 7, 6, 12), Color.FromArgb(0xB0, 7, 6, 12), 90),
		});
		StackPanel badge = new()
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(18, 18, 0, 0),
		};
		if (age != "")
		{
			badge.Children.Add(Ui.Badge(age, "Gold", null,
				new SolidColorBrush(Color.FromArgb(0x99, 0xF2, 0xC8, 0x79))));
		}
		badge.Children.Add(Ui.Badge(product.Badge));
		band.Children.Add(badge);
		// The rounded clip keeps the scaled image inside the 22 px corners.
		Ui.RoundClip(band, 22);

		Grid holder = new() { Height = height };
		holder.Children.Add(band);
		// The outline is added after the clipped band, so it draws over the image edge with the
		// same corner radius.
		holder.Children.Add(new Border
		{
			CornerRadius = new CornerRadius(22),
			BorderBrush = Ui.Brush("Line"),
			BorderThickness = new Thickness(1),
		});
		return holder;
	}

	/// <summary>Loads the scene and fades it in.</summary>
	private async void LoadCover(Product product, Image image)
	{
		ImageSource? cover = await Ui.Cover(_host.Api, product.Cover, 1100);
		// When there is no image, the band keeps its backdrop and the image stays invisible.
		if (cover is null)
		{
			return;
		}
		image.Source = cover;
		image.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(600)));
	}

	private StackPanel Right(List<Product> addons)
	{
		// This column is built only for the main product; companion sections use AddonRight.
		Product p = Product;
		StackPanel panel = new();
		panel.Children.Add(Ui.Text(p.Kind.ToUpperInvariant(), "Eyebrow"));
		TextBlock title = Ui.Text(p.Title, "H1", 36);
		title.Margin = new Thickness(0, 8, 0, 0);
		panel.Children.Add(title);
		if (p.AltTitle != "")
		{
			panel.Children.Add(Ui.Text(p.AltTitle, "Body", 16));
		}

		foreach (Product addon in addons)
		{
			string slug = addon.Slug;
			// A bare button carrying the pill as its content.
			Button pill = new()
			{
				Style = Ui.Res<Style>("BareButton"),
				Content = Ui.AddonPill(addon, _host.Installs.Find(slug), _host.Api.Session is not null),
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0, 14, 0, 0),
				ToolTip = "Показать раздел ниже",
			};
			// A pill click only scrolls the page to its companion's section; installing and other
			// actions live in that section.
			pill.Click += (_, _) => Glide(slug);
			panel.Children.Add(pill);
		}

		// For the main product, its actions follow its features.
		Describe(panel, p, actionsFirst: false);
		return panel;
	}

	/// <summary>A companion's own section: label, title, a live state marker, and its actions.</summary>
	private StackPanel AddonRight(Product a)
	{
		StackPanel panel = new();
		panel.Children.Add(Ui.Text(a.Kind.ToUpperInvariant(), "Eyebrow"));
		TextBlock title = Ui.Text(a.PartName, "H2", 28);
		title.Margin = new Thickness(0, 8, 0, 0);
		panel.Children.Add(title);

		// A companion with no install record may still get a status badge; when StatusBadge
		// returns null, nothing is added.
		InstallRecord? rec = _host.Installs.Find(a.Slug);
		Border? badge = Ui.StatusBadge(a, rec, _host.Api.Session is not null);
		if (badge is not null)
		{
			badge.HorizontalAlignment = HorizontalAlignment.Left;
			badge.Margin = new Thickness(0, 12, 0, 0);
			panel.Children.Add(badge);
		}

		// For a companion, its actions come right after its summary.
		Describe(panel, a, actionsFirst: true);
		return panel;
	}

	/// <summary>
	/// Summary, about text, features and facts. A companion's own section puts its actions
	/// right under the summary; the main product puts them after its features.
	/// </summary>
	private void Describe(StackPanel panel, Product p, bool actionsFirst)
	{
		// A null record means the product is not installed. It chooses the action branch and
		// whether the installed-folder line appears.
		InstallRecord? rec = _host.Installs.Find(p.Slug);

		TextBlock summary = Ui.Text(p.Summary, "Body", 15.5, "Ink");
		summary.Margin = new Thickness(0, 16, 0, 0);
		summary.Opacity = 0.92;
		panel.Children.Add(summary);

		if (actionsFirst)
		{
			panel.Children.Add(Actions(p, rec));
		}

		foreach (string para in p.About)
		{
			TextBlock text = Ui.Text(para, "Body");
			// Paragraphs that follow the action card, which is a Border, get 18 px of space;
			// others get 10. For a companion this gives summary, card, then the first paragraph 18
			// px below the card and later ones 10 px apart.
			text.Margin = new Thickness(0, panel.Children.Count > 0 && panel.Children[^1] is Border ? 18 : 10, 0, 0);
			panel.Children.Add(text);
		}

		if (p.Features.Count > 0)
		{
			// Spacing sits on the pills themselves, so wrapped rows stay even.
			WrapPanel features = new() { Margin = new Thickness(0, 16, 0, 0) };
			foreach (string f in p.Features)
			{
				Border pill = Ui.Badge("✦  " + f, "Violet2",
					new SolidColorBrush(Color.FromArgb(0x1F, 0x9B, 0x6B, 0xFF)),
					new SolidColorBrush(Color.FromArgb(0x40, 0xC9, 0xA6, 0xFF)));
				// Only right and bottom margins are set, so every wrapped row starts flush left.
				pill.Margin = new Thickness(0, 0, 8, 8);
				features.Children.Add(pill);
			}
			panel.Children.Add(features);
		}

		if (!actionsFirst)
		{
			panel.Children.Add(Actions(p, rec));
		}

		// When none of the facts apply, an empty line is still added with its top margin.
		List<string> facts = [];
		if (p.GameVersions.Count > 0)
		{
			facts.Add("Версия игры: " + string.Join(", ", p.GameVersions));
		}
		if (p.Size > 0)
		{
			facts.Add("Размер: " + Fmt.Size(p.Size));
		}
		if (p.Updated != "")
		{
			facts.Add("Обновлено: " + p.Updated);
		}
		// The facts are joined by a spaced middle dot; for example, two game versions and a size
		// give two facts on one line.
		TextBlock factsText = Ui.Text(string.Join("   ·   ", facts), "Body", 13);
		factsText.Margin = new Thickness(0, 16, 0, 0);
		panel.Children.Add(factsText);

		if (rec is not null)
		{
			TextBlock where = Ui.Text("Установлено в " + rec.GameDir, "Body", 13);
			where.Margin = new Thickness(0, 4, 0, 0);
			panel.Children.Add(where);
		}
	}

	private UIElement Actions(Product p, InstallRecord? rec)
	{
		// The card has three branches: an edition outside the subscription catalog, an installed
		// product, and a product that is not installed. Each branch fills the button row and sets
		// the hint line.
		StackPanel column = new();
		WrapPanel row = new();
		TextBlock hint = Ui.Text("", "Body", 13.5);
		hint.Margin = new Thickness(0, 12, 0, 0);
		// Every button gets right and bottom spacing, so wrapped rows of buttons stay evenly
		// spaced.
		Action<Button> add = b => { b.Margin = new Thickness(0, 0, 12, 10); row.Children.Add(b); };

		if (!p.InSubscriptionCatalog)
		{
			// An edition outside the subscription can only be checked or removed here;
			// downloads and updates go through its subscription edition.
			Product? edition = MembershipEditionFor(p);
			// The link to the subscription edition appears only when some subscription product
			// names this one as its base.
			if (edition is not null)
			{
				add(Ui.Button("Открыть издание по подписке", "GlowButton", (_, _) => _host.ShowProduct(edition)));
			}
			if (rec is not null)
			{
				add(Ui.Button("Проверить файлы", "GhostButton", (_, _) => VerifyFiles(p, rec)));
				add(Ui.Button("Удалить", "GhostButton", (_, _) => ConfirmUninstall(p, rec)));
			}
			hint.Text = rec is not null
				? "Локальная установка · v" + rec.Version
				: "Этого издания сейчас нет в подписке.";
		}
		else if (rec is not null)
		{
			bool signedIn = _host.Api.Session is not null;
			// An update is offered only when the package is also available.
			bool update = p.Available && p.HasUpdate(rec, signedIn);
			// Only subscription products read a license state; the default value is never
			// compared, because every use is guarded by IsSubscription.
			LicenseState license = p.IsSubscription ? GameLicense.State(p.Slug) : default;

			if (update)
			{
				// Without download rights, the update slot becomes a sign-in button that rebuilds
				// the page after login.
				add(p.CanDownload
					? Ui.Button("Обновить до v" + p.Version, "GlowButton", (_, _) => StartInstall(p, KnownDir(rec)))
					: Ui.Button("Войти, чтобы обновить", "GlowButton", (_, _) => _host.ShowLogin(() => _host.RefreshCurrentPage())));
			}
			// The activation button needs all of these: a subscription product, a signed-in
			// reader, ownership, no pending update, and a license that is not active.
			if (p.IsSubscription && signedIn && p.Owned && !update && license != LicenseState.Active)
			{
				add(Ui.Button("Активировать на этом ПК", "GlowButton", async (_, _) => await _host.RenewAccess(p)));
			}
			// The first button in the row is the highlighted one.
			add(Ui.Button("Проверить файлы", row.Children.Count > 0 ? "GhostButton" : "GlowButton", (_, _) => VerifyFiles(p, rec)));
			// Reinstall is hidden while an update is offered, since updating also restores the
			// files.
			if (!update && p.CanDownload)
			{
				add(Ui.Button("Переустановить", "GhostButton", (_, _) => StartInstall(p, KnownDir(rec))));
			}
			// A different folder is offered only when the install engine allows this record to
			// move.
			if (p.CanDownload && InstallEngine.CanChangeFolder(rec))
			{
				add(Ui.Button("Другая папка", "GhostButton", (_, _) => StartInstall(p, null)));
			}
			add(Ui.Button("Удалить", "GhostButton", (_, _) => ConfirmUninstall(p, rec)));
			// A signed-in reader who does not own the subscription gets the access check and the
			// subscription links next to the installed package.
			if (p.IsSubscription && signedIn && !p.Owned)
			{
				AddSubscriptionCheck(p, add, "GhostButton");
				AddSubscriptionLinks(p, add, "GhostButton");
			}
			// The sign-in button is left out while an update is pending, because the update slot
			// already holds a sign-in button when downloading is blocked.
			if (p.IsSubscription && !signedIn && !update)
			{
				add(Ui.Button("Войти", "GhostButton", (_, _) => _host.ShowLogin(() => _host.RefreshCurrentPage())));
			}

			if (p.IsSubscription)
			{
				// Subscription packages get the detailed hint from InstalledHint; other products
				// get the update or installed line below.
				hint.Text = InstalledHint(p, rec, update, license);
			}
			else if (update)
			{
				hint.Text = "Вышла новая версия. Обновление скачает только изменившиеся файлы."
					+ (p.CanDownload && InstallEngine.CanChangeFolder(rec) ? " Играешь в другой копии игры — нажми «Другая папка»." : "");
			}
			else
			{
				hint.Text = "Озвучка v" + rec.Version + " стоит в игре. Удаление вернёт файлы игры как были.";
			}
		}
		else
		{
			// A product that is in the subscription catalog but not installed gets the purchase,
			// install or edition-switch flow.
			SubscriptionActions(p, add, hint);
		}

		column.Children.Add(row);
		column.Children.Add(hint);
		return new Border
		{
			Margin = new Thickness(0, 22, 0, 0),
			Padding = new Thickness(22, 22, 22, 18),
			CornerRadius = new CornerRadius(20),
			Background = Ui.Brush("Card"),
			BorderBrush = Ui.Brush("Line"),
			BorderThickness = new Thickness(1),
			Child = column,
		};
	}

	/// <summary>The line under an installed subscription package: what is installed and what the reader can do next.</summary>
	private string InstalledHint(Product p, InstallRecord rec, bool update, LicenseState license)
	{
		// The checks run in order: sign-in, ownership, pending update, activation, and only then
		// the success line. For example, signed in, owned, no update and an inactive license ends
		// at the activation prompt.
		string head = p.PackageName + " v" + rec.Version + " установлена. ";
		bool active = license == LicenseState.Active;
		// A reader who is not signed in always gets a sign-in request; the access sentence before
		// it depends only on the local license state.
		if (_host.Api.Session is null)
		{
			return head + (active ? "Доступ на этом компьютере действует. " : "Для активации нужен вход. ") + "Войди с почтой подписки.";
		}
		if (!p.Owned)
		{
			return head + "Подписка для " + _host.Api.Session.Email + " пока не подтверждена. "
				+ (active ? "Ранее выданный доступ ещё действует." : "Проверь подписку после оплаты.");
		}
		if (update)
		{
			return head + "Можно обновить пакет до v" + p.Version + ".";
		}
		if (!active)
		{
			return head + "Нажми «Активировать на этом ПК», чтобы включить её в игре.";
		}
		return head + (p.IsGraphics ? "Графика включается в игре: " + p.GraphicsSwitch + "." : "Русская озвучка доступна в игре.");
	}

	/// <summary>The subscription edition that replaces <paramref name="original"/>, if there is one.</summary>
	private Product? MembershipEditionFor(Product original) =>
		_host.Products.FirstOrDefault(edition => edition.InSubscriptionCatalog && edition.MembershipBaseProduct == original.Slug);

	/// <summary>
	/// The checkout link returns early, so it and the messenger-based overlay never appear
	/// together; the first link appears only when a URL is set.
	/// </summary>
	private void AddSubscriptionLinks(Product p, Action<Button> add, string style)
	{
		if (p.InSubscriptionCatalog && !string.IsNullOrEmpty(p.Subscription?.PatreonUrl))
		{
			add(Ui.Button("Patreon — Подписаться и скачать", style, (_, _) => MainWindow.OpenUrl(p.Subscription.PatreonUrl)));
		}
		if (p.HasBoostyCheckout)
		{
			add(Ui.Button("Boosty · " + p.BoostyPriceText + " в месяц", "GhostButton", (_, _) => MainWindow.OpenUrl(p.Subscription.Url)));
			return;
		}
		if (p.HasBoostyTelegram)
		{
			add(Ui.Button("Boosty — Подписаться и скачать", "GhostButton", (_, _) => _host.ShowOverlay(new SubscriptionOverlay(_host, p))));
		}
	}

	private void AddSubscriptionCheck(Product p, Action<Button> add, string style)
	{
		// The handler awaits the whole check, so its toast follows the catalog reload.
		add(Ui.Button("Проверить подписку", style, async (_, _) => await CheckAccess(p)));
	}

	/// <summary>Reloads the catalog and tells the reader whether the subscription was found.</summary>
	private async Task CheckAccess(Product p)
	{
		// A failed status request is ignored, because the catalog reload that follows decides what
		// access is shown.
		if (_host.Api.Session is not null && p.HasBoostyTelegram)
		{
			try
			{
				await _host.Api.TelegramStatus(true, default);
			}
			catch (ApiException)
			{
				// The catalog reload below still reports what access there is.
			}
		}
		// A failed reload ends the check here without a toast or page refresh.
		if (!await _host.ReloadCatalog(false))
		{
			return;
		}
		// The session can be gone after the reload, so the check then asks the reader to sign in
		// first.
		if (_host.Api.Session is null)
		{
			_host.ShowLogin(() => _host.RefreshCurrentPage());
			return;
		}

		// p comes from the catalog copy this page was built from, so the fresh copy is looked up
		// by slug before the page is rebuilt.
		Product? fresh = _host.Products.FirstOrDefault(x => x.Slug == p.Slug);
		_host.RefreshCurrentPage();
		// A product missing from the fresh catalog yields null and falls through to the last
		// message.
		if (fresh?.Owned == true)
		{
			_host.ShowToast(fresh.Available ? "Доступ подтверждён." : "Доступ подтверждён. Пакет пока недоступен для установки.");
		}
		else if (fresh?.HasBoostyTelegram == true)
		{
			_host.ShowToast("Подписка пока не найдена. Patreon проверяем по почте " + _host.Api.Session.Email
				+ ", Boosty — через Telegram. Нажми «Boosty — Подписаться и скачать».");
		}
		else
		{
			_host.ShowToast("Подписка для " + _host.Api.Session.Email + " пока не найдена. Проверь адрес оплаты и повтори проверку чуть позже.");
		}
	}

	private void SubscriptionActions(Product p, Action<Button> add, TextBlock hint)
	{
		// Here "subscribed" only means signed in; ownership is checked through p.Owned.
		bool subscribed = _host.Api.Session is not null;
		InstallRecord? previous = _host.Installs.Find(p.MembershipBaseProduct);
		// When the base edition is installed, the reader is offered a switch or a different folder
		// instead of a plain install, and the method ends.
		if (previous is not null && subscribed && p.CanDownload)
		{
			// Switching editions runs the previous uninstaller first, which restores the
			// game's original files before the new edition is installed.
			add(Ui.Button("Сменить издание", "GlowButton", (_, _) => ConfirmUninstall(p, previous, switchEdition: true)));
			add(Ui.Button("Выбрать другую папку", "GhostButton", (_, _) => StartInstall(p, null)));
			hint.Text = "Другое издание уже установлено в " + previous.GameDir + ". Для перехода закрой игру.";
			return;
		}
		// An owned and available package gets a single install button, and the purchase offers are
		// skipped.
		if (p.Owned && p.Available)
		{
			add(Ui.Button("Установить", "GlowButton", (_, _) => StartInstall(p, null)));
			hint.Text = "Доступ подтверждён. Установщик поможет выбрать папку игры.";
			return;
		}

		if (subscribed && !p.Owned)
		{
			AddSubscriptionCheck(p, add, "GlowButton");
		}
		if (!p.Owned)
		{
			AddSubscriptionLinks(p, add, subscribed ? "GhostButton" : "GlowButton");
		}
		if (!subscribed)
		{
			add(Ui.Button("Уже подписан — войти", "GhostButton", (_, _) => _host.ShowLogin(() => _host.RefreshCurrentPage())));
		}

		bool boosty = p.HasBoostyTelegram;
		// Builds the offer sentence from the product kind, and extends it with the second
		// service's price when the messenger checkout is present.
		string offer = p.IsSaya
			? "Озвучка входит во все уровни подписки на Patreon" + (boosty ? " или Boosty." : ".")
			: (p.IsGraphics
				? "Улучшенная графика входит в уровни Patreon от " + p.PatreonPriceText + " в месяц"
				: "Озвучка входит во все платные уровни Patreon, от " + p.PatreonPriceText + " в месяц")
				+ (boosty ? " и во все платные уровни Boosty, от " + Product.BoostyFromPriceText + " в месяц." : ".");
		string cards = boosty ? " Boosty — для карт российских банков, Patreon — для карт любых стран." : "";
		string check;
		if (boosty)
		{
			check = subscribed
				? " Patreon проверяем по почте " + _host.Api.Session!.Email + ", Boosty — через Telegram."
				: " Войди в TalleZa: Patreon проверяем по почте, Boosty — через Telegram.";
		}
		else
		{
			check = subscribed
				? " Проверяем подписку по адресу " + _host.Api.Session!.Email + "."
				: " Войди с почтой Patreon.";
		}
		// An unavailable package replaces the whole offer, card note and check text with a single
		// sentence.
		hint.Text = !p.Available ? "Пакет пока недоступен для установки." : offer + cards + check;
	}

	/// <summary>The recorded game folder, or null when it is gone and the install may move to another one.</summary>
	private static string? KnownDir(InstallRecord rec)
	{
		// A vanished folder returns null only when the install may move, leaving the folder choice
		// open; otherwise the recorded folder is returned even if it is missing.
		if (!Directory.Exists(rec.GameDir) && InstallEngine.CanChangeFolder(rec))
		{
			return null;
		}
		return rec.GameDir;
	}

	private void StartInstall(Product p, string? knownDir)
	{
		// Installing always needs a session; without one, the login screen opens and the page is
		// rebuilt afterwards.
		if (_host.Api.Session is null)
		{
			_host.ShowLogin(() => _host.RefreshCurrentPage());
			return;
		}
		_host.ShowOverlay(new InstallOverlay(_host, p, knownDir));
	}

	/// <summary>
	/// The repair advice is chosen before the check, so the result toast can append it. Failures
	/// are caught inside, because exceptions from an async void method would not reach the caller.
	/// </summary>
	private async void VerifyFiles(Product p, InstallRecord rec)
	{
		bool signedIn = _host.Api.Session is not null;
		Product? edition = MembershipEditionFor(p);
		string repair;
		// The branches follow the same order as the action card: not in the subscription catalog,
		// no download rights, update pending, then reinstall.
		if (!p.InSubscriptionCatalog)
		{
			repair = edition is not null
				? "На этой странице нажми «Открыть издание по подписке». На его карточке можно перейти на актуальную версию."
				: "Эта версия доступна только локально. Для восстановления понадобятся исходные файлы дополнения.";
		}
		else if (!p.CanDownload)
		{
			repair = !p.Available
				? "Сейчас пакет недоступен. Проверь его карточку позже."
				: signedIn
					? "Подтверди подписку, чтобы восстановить файлы."
					: "Войди в аккаунт с подпиской, чтобы восстановить файлы.";
		}
		else if (p.Available && p.HasUpdate(rec, signedIn))
		{
			repair = "Обнови до v" + p.Version + ": файлы восстановятся.";
		}
		else
		{
			repair = "Нажми «Переустановить», чтобы восстановить файлы.";
		}

		_host.ShowToast("Проверяю файлы…");
		try
		{
			// Returns the files that failed the check; an empty list gives the all-clear toast.
			List<string> broken = await InstallEngine.Verify(rec, null, CancellationToken.None);
			_host.ShowToast(broken.Count == 0
				? "Все файлы на месте и целы."
				: "Повреждено или пропало файлов: " + broken.Count + ". " + repair);
		}
		catch (Exception ex)
		{
			_host.ShowToast(ex.Message);
		}
	}

	/// <summary>
	/// Asks before removing an install, or before switching it to the subscription edition:
	/// the old files go first, the game's replaced files come back, and saves stay.
	/// </summary>
	private void ConfirmUninstall(Product p, InstallRecord rec, bool switchEdition = false)
	{
		string what = p.IsGraphics ? "улучшенной графики" : "озвучки";
		// A missing folder with no standalone manifest hash, and no edition switch, leads to the
		// forget-only path instead of the normal removal.
		if (!switchEdition && !Directory.Exists(rec.GameDir) && string.IsNullOrEmpty(rec.StandaloneManifestSha256))
		{
			_host.ShowOverlay(new ConfirmOverlay(_host,
				"Папка игры недоступна",
				"Папки " + rec.GameDir + " сейчас нет. Если игра на отключённом диске, подключи его и удали "
					+ (p.IsGraphics ? "графику" : "озвучку")
					+ " снова: тогда файлы игры вернутся на место. Если игру ты уже удалил, установщик просто забудет эту установку.",
				"Забыть",
				async () =>
				{
					try
					{
						await InstallEngine.Uninstall(_host.Installs, rec);
						// The license is deleted only when the record is really gone after the
						// uninstall.
						if (_host.Installs.Find(rec.Slug) is null)
						{
							GameLicense.Delete(rec.Slug);
						}
						_host.CloseOverlay();
						_host.ShowToast("Установка забыта. Файлы на дисках установщик не трогал.");
						_host.RefreshCurrentPage();
					}
					catch (Exception ex)
					{
						_host.CloseOverlay();
						_host.ShowToast(ex.Message);
					}
				},
				null));
			return;
		}

		// The title, body, confirm button and busy text all switch between edition change and
		// plain removal.
		string title = switchEdition ? "Сменить издание?"
			: p.IsGraphics ? "Удалить улучшенную графику?" : "Удалить озвучку?";
		string body = switchEdition
			? "Сначала установщик удалит текущее дополнение из " + rec.GameDir
				+ " и вернёт исходные файлы игры. Затем откроется установка подписочного издания в эту папку. Если прервёшь загрузку, её можно запустить из каталога. Сохранения останутся на месте."
			: "Файлы " + what + " " + rec.Title + " будут удалены из папки игры, а заменённые файлы игры вернутся на место. Сохранения не затрагиваются.";
		string busy = switchEdition ? "Удаляю прежнее издание"
			: p.IsGraphics ? "Удаляю улучшенную графику" : "Удаляю озвучку";

		_host.ShowOverlay(new ConfirmOverlay(_host, title, body, switchEdition ? "Продолжить" : "Удалить",
			async () =>
			{
				try
				{
					if (switchEdition)
					{
						// Nothing is removed unless the folder is still the game and the new edition is still what was offered.
						if (!InstallEngine.LooksLikeGame(rec.GameDir, p, out string reason))
						{
							throw new InstallException(reason, null);
						}
						// Before anything is removed, the access manifest is fetched again and its
						// version compared with the one offered, and the stored record must still
						// be this same object; either mismatch throws.
						if ((await _host.Api.Access(p, default, true)).Manifest.Version != p.Version
							|| !ReferenceEquals(_host.Installs.Find(rec.Slug), rec))
						{
							throw new InstallException("Данные установки изменились. Открой каталог и повтори переход.", null);
						}
					}
					await InstallEngine.Uninstall(_host.Installs, rec);
					// The normal path deletes the license right after the uninstall, without the
					// record check used by the forget path.
					GameLicense.Delete(rec.Slug);
					_host.CloseOverlay();
					if (switchEdition)
					{
						// The new edition installs into the same folder the old one left, and no
						// toast or refresh is shown here.
						StartInstall(p, rec.GameDir);
						return;
					}
					_host.ShowToast(p.IsGraphics ? "Улучшенная графика удалена, файлы игры возвращены." : "Озвучка удалена, файлы игры возвращены.");
					_host.RefreshCurrentPage();
				}
				catch (Exception ex)
				{
					// Every failure closes the dialog and shows the exception message as a toast.
					_host.CloseOverlay();
					_host.ShowToast(ex.Message);
				}
			},
			busy));
	}
}

/*
 * Lists every install record as cards on a scrollable page, looking up each record's catalog
 * product by slug among the host's products. The constructor groups records under their base game
 * and builds one bordered card per group. Row builds each record's line: title, folder, status
 * badge, and buttons that open product pages through the host. With no records, a prompt and a
 * catalog button appear, and the card list stays empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalleZa.Installer;
using TalleZa.Installer.Core;

namespace TalleZa.Installer.Views
{
    public sealed class InstallsView : ScrollViewer
    {
        public InstallsView(MainWindow host)
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Focusable = false;
            var panel = new StackPanel { MaxWidth = 1120, Margin = new Thickness(40, 34, 40, 40) };
            panel.Children.Add(Ui.Text("МОИ УСТАНОВКИ", "Eyebrow"));
            var title = Ui.Text("Что стоит на этом компьютере", "H1", 30);
            title.Margin = new Thickness(0, 10, 0, 22);
            panel.Children.Add(title);

            // There is no early return here, so the empty list is still added below.
            if (host.Installs.Records.Count == 0)
            {
                panel.Children.Add(Ui.Text("Пока ничего не установлено. Выбери озвучку в каталоге — установка занимает пару кликов.", "Body"));
                var go = Ui.Button("Открыть каталог", "GlowButton", (s, e) => host.ShowCatalog());
                go.HorizontalAlignment = HorizontalAlignment.Left;
                go.Margin = new Thickness(0, 18, 0, 0);
                panel.Children.Add(go);
            }

            var list = new StackPanel();
            // Returns null for a record whose slug matches no product in host.Products.
            Func<InstallRecord, Product> find = rec => host.Products.FirstOrDefault(p => p.Slug == rec.Slug);
            // Group records by the slug of their base game, so every edition
            // sits under its game instead of getting a header of its own.
            Func<InstallRecord, Product> game = rec =>
            {
                var prod = find(rec);
                return prod == null ? null : host.BaseOf(prod);
            };
            // Records are grouped from a snapshot of the list. A base game and its edition share
            // the base's slug as key, while a record with no known product keys on its own slug.
            foreach (var group in host.Installs.Records.ToList().GroupBy(rec => game(rec)?.Slug ?? rec.Slug))
            {
                // False sorts before true, so records with no base game come first and editions
                // follow.
                var items = group.OrderBy(rec => game(rec) != null).ToList();
                // A lone record that is not an edition gets a card without a group header.
                var single = items.Count == 1 && game(items[0]) == null;
                var inner = new StackPanel();
                // After the sort, the last item is an edition whenever the group has one, so the
                // header shows the base game's title. Otherwise it falls back to the first
                // record's title.
                if (!single) inner.Children.Add(Ui.Text(game(items[items.Count - 1])?.Title ?? items[0].Title, "H2", 20));
                foreach (var rec in items) inner.Children.Add(Row(host, rec, find(rec), single));
                list.Children.Add(new Border
                {
                    Margin = new Thickness(0, 0, 0, 12),
                    Padding = new Thickness(24, 18, 20, 18),
                    CornerRadius = new CornerRadius(20),
                    Background = Ui.Brush("Card"),
                    BorderBrush = Ui.Brush("Line"),
                    BorderThickness = new Thickness(1),
                    Child = inner,
                });
            }
            panel.Children.Add(list);
            Content = panel;
            Ui.Stagger(list, 120, 80);
        }

        private static UIElement Row(MainWindow host, InstallRecord rec, Product product, bool single)
        {
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Inside a grouped card, the base game's row shows its Kind and an edition's row shows
            // its PartName.
            var title = single || product == null ? rec.Title : host.BaseOf(product) == null ? product.Kind : product.PartName;
            text.Children.Add(Ui.Text(title, "H2", single ? 20 : 16));
            var dir = Ui.Text(rec.GameDir, "Body", 13);
            dir.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(dir);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var badge = product == null ? null : Ui.StatusBadge(product, rec, host.Api.Session != null);
            // A record without a catalog product gets a plain version badge, for example "v1.2".
            var status = badge ?? Ui.Badge("v" + rec.Version);
            status.VerticalAlignment = VerticalAlignment.Center;
            status.Margin = new Thickness(0, 0, 14, 0);
            actions.Children.Add(status);

            // A subscription edition built on this install — offer a way to its page.
            var entry = product ?? Product.From(J.Parse(J.Write(new { slug = rec.Slug, title = rec.Title, version = rec.Version })));
            // Matches subscription products declaring this record's slug as their membership base.
            var upgrade = host.Products.FirstOrDefault(p => p.InSubscriptionCatalog && p.MembershipBaseProduct == rec.Slug);
            if (upgrade != null)
                actions.Children.Add(Ui.Button("Перейти на подписку", "GhostButton", (s, e) => host.ShowProduct(upgrade)));

            // Only products in the subscription catalog can turn the button into Обновить.
            var hasUpdate = product != null && product.InSubscriptionCatalog && product.HasUpdate(rec, host.Api.Session != null);
            actions.Children.Add(Ui.Button(hasUpdate ? "Обновить" : "Открыть",
                hasUpdate ? "GlowButton" : "GhostButton",
                (s, e) => host.ShowProduct(entry)));
            var dock = new DockPanel { LastChildFill = true };
            dock.Margin = new Thickness(0, single ? 0 : 14, 0, 0);
            // Actions are docked right and added first, so with LastChildFill the text block takes
            // the remaining width.
            DockPanel.SetDock(actions, Dock.Right);
            dock.Children.Add(actions);
            dock.Children.Add(text);
            return dock;
        }
    }
}

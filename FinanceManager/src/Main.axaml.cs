/*
 * Builds Avalonia control trees in code for data templates: one full transaction row and three
 * single-text table cells. Each builder takes an IServiceProvider and returns a new control whose
 * text and some brushes come from name-based bindings against the current data context, while
 * theme colors come from resource lookups that follow resource changes. Only the row builder uses
 * the provider, resolving the owning MainWindow so that presses on a row reach that window's
 * handler. The builders keep no shared state between calls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ReflectionBinding = Avalonia.Data.Binding;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    private partial class TransactionTemplates
    {
        /// <summary>
        /// Reads the loading context's root object and casts it to MainWindow; if the provider
        /// lacks IRootObjectProvider or the root is another type, this throws instead of returning
        /// null.
        /// </summary>
        private static MainWindow GetRoot(IServiceProvider serviceProvider)
        {
            IRootObjectProvider provider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            return (MainWindow)provider.RootObject;
        }

        public static object BuildTransactionRow(IServiceProvider serviceProvider)
        {
            MainWindow root = GetRoot(serviceProvider);

            Border outer = new Border
            {
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0)
            };
            // Only the bottom edge is drawn, giving a divider under each row; the brush is bound
            // to the resource observable so a theme switch recolors it.
            outer.Bind(Border.BorderBrushProperty, outer.GetResourceObservable("Valtero.Border"));

            // The background has alpha zero, so it is invisible but still non-null, which lets the
            // whole padded area, not just the text, receive pointer presses.
            Border row = new Border
            {
                Padding = new Thickness(18.0, 13.0, 18.0, 13.0),
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            outer.Child = row;
            // A binding with no path binds Tag to the data context itself, so the row carries its
            // own item.
            row.Bind(Control.TagProperty, new ReflectionBinding());
            // Direct plus Bubble catches presses on the row and its children; with
            // handledEventsToo false, presses a child already marked handled are not delivered.
            row.AddHandler(InputElement.PointerPressedEvent, root.TransactionRow_OnPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

            Grid grid = new Grid
            {
                ColumnSpacing = 22.0
            };
            row.Child = grid;
            // Layout: 112 px date, then two star columns sharing the remaining width at 2.1 to 3,
            // then 190 px category and 150 px amount; for example, 510 px of leftover width gives
            // 210 px to partner and 300 px to purpose.
            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            columnDefinitions.Capacity = 5;
            columnDefinitions.Add(new ColumnDefinition(new GridLength(112.0, GridUnitType.Pixel)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(2.1, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(3.0, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(190.0, GridUnitType.Pixel)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(150.0, GridUnitType.Pixel)));
            grid.ColumnDefinitions = columnDefinitions;

            TextBlock bookingDate = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // No column is set, so the date sits in column 0.
            grid.Children.Add(bookingDate);
            bookingDate.Bind(TextBlock.TextProperty, new ReflectionBinding("BookingDateDisplay"));
            bookingDate.Bind(TextBlock.ForegroundProperty, bookingDate.GetResourceObservable("Valtero.Text"));

            // Partner and account share column 1, stacked vertically with 3 px between them.
            StackPanel partnerPanel = new StackPanel
            {
                Spacing = 3.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(partnerPanel, 1);
            grid.Children.Add(partnerPanel);

            TextBlock partner = new TextBlock();
            partnerPanel.Children.Add(partner);
            partner.Bind(TextBlock.TextProperty, new ReflectionBinding("PartnerDisplay"));
            partner.Bind(TextBlock.ForegroundProperty, partner.GetResourceObservable("Valtero.Text"));
            partner.TextAlignment = TextAlignment.Left;
            partner.HorizontalAlignment = HorizontalAlignment.Stretch;
            partner.TextTrimming = TextTrimming.CharacterEllipsis;

            TextBlock account = new TextBlock();
            partnerPanel.Children.Add(account);
            account.Bind(TextBlock.TextProperty, new ReflectionBinding("AccountDisplay"));
            account.FontSize = 13.0;
            account.Bind(TextBlock.ForegroundProperty, account.GetResourceObservable("Valtero.Muted"));
            account.TextAlignment = TextAlignment.Left;
            account.HorizontalAlignment = HorizontalAlignment.Stretch;
            // When ShowAccount is false the account line is hidden and takes no space, leaving the
            // partner text alone in the stack.
            account.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowAccount"));
            account.TextTrimming = TextTrimming.CharacterEllipsis;

            TextBlock purpose = new TextBlock();
            Grid.SetColumn(purpose, 2);
            grid.Children.Add(purpose);
            purpose.Bind(TextBlock.TextProperty, new ReflectionBinding("PurposeDisplay"));
            purpose.Bind(TextBlock.ForegroundProperty, purpose.GetResourceObservable("Valtero.Text"));
            purpose.TextAlignment = TextAlignment.Left;
            purpose.HorizontalAlignment = HorizontalAlignment.Stretch;
            purpose.TextTrimming = TextTrimming.CharacterEllipsis;
            purpose.VerticalAlignment = VerticalAlignment.Center;

            TextBlock category = new TextBlock();
            Grid.SetColumn(category, 3);
            grid.Children.Add(category);
            category.Bind(TextBlock.TextProperty, new ReflectionBinding("CategoryDisplay"));
            category.Bind(TextBlock.ForegroundProperty, category.GetResourceObservable("Valtero.Text"));
            category.TextAlignment = TextAlignment.Left;
            category.HorizontalAlignment = HorizontalAlignment.Stretch;
            category.TextTrimming = TextTrimming.CharacterEllipsis;
            category.VerticalAlignment = VerticalAlignment.Center;

            TextBlock amount = new TextBlock();
            Grid.SetColumn(amount, 4);
            grid.Children.Add(amount);
            amount.Bind(TextBlock.TextProperty, new ReflectionBinding("AmountDisplay"));
            // Unlike the other texts, the amount color comes from the item's AmountBrush rather
            // than a theme resource.
            amount.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("AmountBrush"));
            amount.FontSize = 16.0;
            amount.TextAlignment = TextAlignment.Right;
            amount.HorizontalAlignment = HorizontalAlignment.Stretch;
            amount.VerticalAlignment = VerticalAlignment.Center;

            return outer;
        }

        /// <summary>
        /// Plain cell: only the text is bound, with no class, alignment or margin.
        /// </summary>
        public static object BuildDisplayNameCell(IServiceProvider serviceProvider)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
            return textBlock;
        }

        public static object BuildAmountCell(IServiceProvider serviceProvider)
        {
            TextBlock textBlock = new TextBlock();
            // The table-money class lets styles target money cells; this cell and the running
            // balance cell share it.
            textBlock.Classes.Add("table-money");
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("AmountDisplay"));
            textBlock.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("AmountBrush"));
            textBlock.TextAlignment = TextAlignment.Right;
            textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            // The 12 px side margins keep right-aligned figures off the cell edges.
            textBlock.Margin = new Thickness(12.0, 0.0, 12.0, 0.0);
            return textBlock;
        }

        public static object BuildRunningBalanceCell(IServiceProvider serviceProvider)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Classes.Add("table-money");
            // No foreground is bound here, so the running balance color comes from styles or
            // inheritance rather than from the item.
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("RunningBalanceDisplay"));
            textBlock.TextAlignment = TextAlignment.Right;
            textBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.Margin = new Thickness(12.0, 0.0, 12.0, 0.0);
            return textBlock;
        }
    }
}

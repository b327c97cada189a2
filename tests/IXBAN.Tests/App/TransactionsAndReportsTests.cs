/*
 * Opens the main window on a workspace and, once the first open has seeded the default categories,
 * adds a simulated giro account with demo bookings. The tests then drive the transaction lists,
 * details, category picker, column settings, contacts and the three report views. Expected numbers
 * are recomputed from the demo booking list the same generator returns for today, so they follow
 * whatever that list holds. Each test keeps one FinanceDataStore on the workspace database to read
 * or add bookings directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Runtime.InteropServices;
using Finance.Manager;
using FinTs.Core;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Avalonia;
using Valtero.Theme.Dates;
using static IXBAN.Tests.AppHarness;

namespace IXBAN.Tests.App;

/// <summary>
/// Transactions, categories, contacts from bookings and reports from the app's buttons on a workspace
/// with an FM Testbank giro account and its demo bookings (set up after the first open, as the setup
/// page does); sums are checked against the demo bookings themselves.
/// </summary>
public sealed class TransactionsAndReportsTests : IDisposable
{
    /// <summary>
    /// Captured once when the class is first used; the demo data and every date window in the tests
    /// derive from this one value, so they agree with each other.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);
    private readonly AppHarness _harness = new();
    /// <summary>
    /// Set by OpenWithDemoAccountAsync; the null! defaults mean tests must call it before OpenAgain
    /// or any store access.
    /// </summary>
    private WorkspaceInfo _workspace = null!;
    private FinanceDataStore _store = null!;
    private FmSimulationDemoTransaction[] _demo = [];

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the harness is disposed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _harness.Dispose();
    }

    private async Task<Finance.Manager.MainWindow> OpenWithDemoAccountAsync()
    {
        _workspace = _harness.CreateWorkspace();
        var window = OpenAgain();
        _store = new FinanceDataStore(_workspace.DatabasePath);
        // The default categories are seeded when the main window first opens.
        await WaitUntil(() => _store.LoadCategoriesAsync().Result.Count > 0);
        // 2500 is the account's stored balance, which the views show as today's closing balance
        // and as the top of the running balance.
        var definition = new SimulationAccountDefinition("Haushaltskonto", "Erika Muster", "0000000001", StoredAccountKind.Money, 2500m);
        await _store.CreateSimulationGiroAccountWithDemoDataAsync(definition, Today);
        // The demo bookings are generated again from the same date and the profile resolved from
        // the same kind and name, so tests compute expected sums without reading the database.
        _demo = [.. FmSimulationDemoData.Create(Today, FmSimulationDemoData.ResolveProfile(definition.Kind, definition.AccountName)).Transactions];
        return window;
    }

    private Finance.Manager.MainWindow OpenAgain()
    {
        // Builds a new main window for the current workspace; a fresh window reads remembered
        // settings such as chart visibility and columns again.
        var window = new Finance.Manager.MainWindow("Erika Muster", _harness.Manager, _workspace);
        window.Show();
        return window;
    }

    /// <summary>
    /// Credits count positive and debits negative, e.g. a 30.00 debit gives -30.00.
    /// </summary>
    private static decimal Signed(FmSimulationDemoTransaction booking)
        => booking.CreditDebitIndicator == FinTsCreditDebitIndicator.Credit ? booking.Amount : -booking.Amount;

    /// <summary>
    /// Both ends are inclusive.
    /// </summary>
    private FmSimulationDemoTransaction[] Between(DateOnly from, DateOnly to)
        => [.. _demo.Where(booking => booking.Date >= from && booking.Date <= to)];

    /// <summary>TextChanged and a grid's SelectionChanged arrive through the dispatcher.</summary>
    private static void Type(TextBox box, string text)
    {
        box.Text = text;
        // RunJobs runs queued dispatcher work at once, so filters and details reflect the change
        // before the next assertion.
        Dispatcher.UIThread.RunJobs();
    }

    private static void Select(DataGrid grid, object row)
    {
        grid.SelectedItem = row;
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Reads a property by name through reflection, for row models not typed here; a missing
    /// property throws.
    /// </summary>
    private static object? P(object item, string name) => item.GetType().GetProperty(name)!.GetValue(item);

    /// <summary>
    /// An unset ItemsSource counts as no rows.
    /// </summary>
    private static object[] Rows(DataGrid grid) => grid.ItemsSource?.Cast<object>().ToArray() ?? [];

    private static T Named<T>(Window window, Func<T, bool> match) where T : Control
        => window.GetLogicalDescendants().OfType<T>().Single(match);

    /// <summary>
    /// Uses two decimals and group separators of the current culture, e.g. 2500 becomes 2,500.00
    /// EUR in en-US and 2.500,00 EUR in de-DE.
    /// </summary>
    private static string Money(decimal value) => $"{value:N2} EUR";

    /// <summary>
    /// The index picks the series, e.g. 1 for the second, whose values must be doubles.
    /// </summary>
    private static double[] ColumnValues(CartesianChart chart, int series)
        => [.. ((IEnumerable<double>)chart.Series.ElementAt(series).Values!)];

    /// <summary>Pixels of one colour inside the control in the window's rendered frame.</summary>
    private static int Pixels(Window window, Control area, uint rgb)
    {
        // Captures the headless window's last rendered frame and locks its pixel buffer for
        // reading.
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        // The control's top-left in window coordinates; both loops stop at the control's edge or
        // the frame's edge, whichever comes first.
        var origin = area.TranslatePoint(default, window)!.Value;
        var count = 0;
        for (var y = (int)origin.Y; y < Math.Min(origin.Y + area.Bounds.Height, buffer.Size.Height); y++)
            for (var x = (int)origin.X; x < Math.Min(origin.X + area.Bounds.Width, buffer.Size.Width); x++)
            {
                // Each pixel is four bytes read as one native-order int; on a little-endian
                // machine a Bgra8888 pixel comes out as 0xAARRGGBB.
                var pixel = (uint)Marshal.ReadInt32(buffer.Address, y * buffer.RowBytes + x * 4);
                if (buffer.Format == PixelFormat.Rgba8888)
                    pixel = (pixel & 0xFF) << 16 | (pixel & 0xFF00) | (pixel >> 16 & 0xFF);
                // Alpha is masked off so only the colour is compared.
                if ((pixel & 0xFFFFFF) == rgb)
                    count++;
            }
        return count;
    }

    [AvaloniaFact]
    public async Task Transactions_by_day_and_in_the_grid_with_filters_search_details_and_copy()
    {
        var window = await OpenWithDemoAccountAsync();
        Click(Find<Button>(window, "TransactionsNavigationButton"));
        var days = Find<ItemsControl>(window, "TransactionGroupsItemsControl");
        var last90 = Between(Today.AddDays(-90), Today);
        // The day list covers the last 90 days with one group per distinct booking date.
        await WaitUntil(() => days.ItemCount == last90.Select(booking => booking.Date).Distinct().Count());

        // A lowercase search still finds the partner, and the day count equals the number of its
        // bookings, so each falls on its own day.
        Type(Find<TextBox>(window, "TransactionSearchBox"), "fibernet");
        Assert.Equal(last90.Count(booking => booking.PartnerName == "FiberNet Deutschland"), days.ItemCount);
        // Status index 2 leaves nothing for this search and shows the empty panel; index 1 with
        // the search cleared keeps every booking of the ten-day range set next.
        Find<ComboBox>(window, "TransactionStatusComboBox").SelectedIndex = 2;
        Assert.True(Find<Control>(window, "NoTransactionsPanel").IsVisible);
        Find<ComboBox>(window, "TransactionStatusComboBox").SelectedIndex = 1;
        Type(Find<TextBox>(window, "TransactionSearchBox"), "");
        Find<DateRangeInput>(window, "TransactionsDateRange").SetRange(Today.AddDays(-9), Today);
        Assert.Equal(Between(Today.AddDays(-9), Today).Select(booking => booking.Date).Distinct().Count(), days.ItemCount);

        // One account chosen: each day shows the balance at its end, today's being the stored one.
        var accounts = Find<ComboBox>(window, "TransactionAccountComboBox");
        accounts.SelectedIndex = 1;
        var newest = days.Items.Cast<object>().First();
        // The newest day closes at the stored 2500.
        Assert.Equal(Money(2500m), P(newest, "ClosingBalanceDisplay"));
        var second = days.Items.Cast<object>().ElementAt(1);
        var secondDay = Between(Today.AddDays(-9), Today).Select(booking => booking.Date).Distinct().OrderDescending().ElementAt(1);
        // An earlier day closes at 2500 minus the signed sum of all later bookings; e.g. later
        // bookings of -40 and +100 would give 2440.
        Assert.Equal(Money(2500m - _demo.Where(booking => booking.Date > secondDay).Sum(Signed)), P(second, "ClosingBalanceDisplay"));

        // Clicking a row opens its details.
        await WaitUntil(() => window.GetVisualDescendants().OfType<Border>().Any(border => border.Tag?.GetType().Name == "TransactionListRow"));
        var row = window.GetVisualDescendants().OfType<Border>().First(border => border.Tag?.GetType().Name == "TransactionListRow");
        // A mouse press and release at a point inside the row open its details, which show that
        // row's partner.
        window.MouseDown(row.TranslatePoint(new Point(20, 10), window)!.Value, MouseButton.Left);
        window.MouseUp(row.TranslatePoint(new Point(20, 10), window)!.Value, MouseButton.Left);
        Assert.True(Find<Control>(window, "TransactionDetailsPanel").IsVisible);
        Assert.Equal(P(row.Tag!, "PartnerDisplay"), Find<SelectableTextBlock>(window, "TransactionDetailPartnerText").Text);

        Click(Find<Button>(window, "TransactionsView2NavigationButton"));
        var grid = Find<DataGrid>(window, "TransactionsView2Grid");
        // The grid shows the same bookings as the 90-day list.
        await WaitUntil(() => Rows(grid).Length == last90.Length);
        // The balance column reads down the rows, same-day bookings included.
        var running = 2500m;
        foreach (var item in Rows(grid))
        {
            Assert.Equal(Money(running), P(item, "RunningBalanceDisplay"));
            // Each row shows the balance after its booking, so subtracting its signed amount gives
            // the next, older row's balance.
            running -= (decimal)P(item, "SignedAmount")!;
        }
        Type(Find<TextBox>(window, "TransactionView2SearchBox"), "Stadtwerke");
        var rows = Rows(grid);
        Assert.Equal(last90.Count(booking => booking.PartnerName.Contains("Stadtwerke")), rows.Length);
        // Status index 2 empties the list again; index 0 brings the search results back for
        // selection.
        Find<ComboBox>(window, "TransactionView2StatusComboBox").SelectedIndex = 2;
        Assert.Empty(Rows(grid));
        Find<ComboBox>(window, "TransactionView2StatusComboBox").SelectedIndex = 0;

        Select(grid, Rows(grid)[0]);
        Assert.True(Find<Control>(window, "TransactionView2DetailsPanel").IsVisible);
        var transaction = (StoredTransaction)P(grid.SelectedItem, "Transaction")!;
        Assert.Equal(transaction.PartnerName, Find<SelectableTextBlock>(window, "TransactionView2DetailPartnerText").Text);
        // The copy button tagged iban puts the partner IBAN on the clipboard, which is read back
        // asynchronously.
        Click(Named<Button>(window, button => Equals(button.Tag, "iban")));
        await WaitUntil(() => window.Clipboard!.GetTextAsync().Result == transaction.PartnerIban);
        // The window is closed before the store changes, so a fresh window loads the added
        // booking.
        window.Close();

        // A booking the bank sent without an amount is listed and leaves the balance as it is.
        await _store.SaveTransactionsAsync(transaction.AccountId, [new FinTsCamtTransaction(FinTsCamtBookingStatus.Booked, Today, Today, null, "EUR",
            FinTsCreditDebitIndicator.Debit, false, "Ohne Betrag", null, null, null, null, null)], DateTimeOffset.Now, replacePending: false);
        window = OpenAgain();
        Click(Find<Button>(window, "TransactionsView2NavigationButton"));
        grid = Find<DataGrid>(window, "TransactionsView2Grid");
        // One more row than before; the second row still reads 2500 like the top one, which holds
        // only because one of the two has no amount.
        await WaitUntil(() => Rows(grid).Length == last90.Length + 1);
        Assert.Equal(Money(2500m), P(Rows(grid)[1], "RunningBalanceDisplay"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_category_picked_in_the_details_is_stored_and_shown()
    {
        var window = await OpenWithDemoAccountAsync();
        Click(Find<Button>(window, "TransactionsView2NavigationButton"));
        var grid = Find<DataGrid>(window, "TransactionsView2Grid");
        await WaitUntil(() => Rows(grid).Length > 0);
        // The search narrows to one subscription booking, and the picker shows its generated
        // category.
        Type(Find<TextBox>(window, "TransactionView2SearchBox"), "Netflix Monatsabo");
        Select(grid, Rows(grid)[0]);
        var id = ((StoredTransaction)P(grid.SelectedItem, "Transaction")!).Id;

        var picker = Find<CategoryPicker>(window, "TransactionView2DetailCategoryPicker");
        Assert.Equal("Kommunikation & Medien › Streaming-Dienste (Netflix, Spotify, etc.)", picker.SelectedDisplayName);
        // The picker's search reduces the tree to one root with one child; selecting that node
        // saves the category right away.
        Click(picker.FindControl<Button>("PickerButton")!);
        Type(picker.FindControl<TextBox>("CategorySearchBox")!, "Software");
        var node = Assert.Single(picker.VisibleRoots).Children.Single();
        picker.FindControl<TreeView>("CategoryTree")!.SelectedItem = node;

        await WaitUntil(() => Find<TextBlock>(window, "TransactionView2DetailCategoryStatusText").Text == "Kategorie gespeichert");
        // RunJobs lets the status text's visibility catch up after the text is set.
        Dispatcher.UIThread.RunJobs();
        Assert.True(Find<TextBlock>(window, "TransactionView2DetailCategoryStatusText").IsVisible);
        // The stored transaction and its grid row both carry the new category's id and name.
        var stored = (await _store.LoadTransactionsAsync()).Single(transaction => transaction.Id == id);
        Assert.Equal((node.Category.Id, "Computer / Software"), (stored.CategoryId, stored.Category));
        Assert.Equal("Computer / Software", P(Rows(grid).Single(row => ((StoredTransaction)P(row, "Transaction")!).Id == id), "CategoryDisplay"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Balance_chart_and_column_settings_are_remembered_for_the_workspace()
    {
        var window = await OpenWithDemoAccountAsync();
        Click(Find<Button>(window, "TransactionsView2NavigationButton"));
        var grid = Find<DataGrid>(window, "TransactionsView2Grid");
        await WaitUntil(() => Rows(grid).Length > 0);

        var chart = Find<CartesianChart>(window, "TransactionView2BalanceChart");
        Assert.True(Find<Control>(window, "TransactionView2ChartPanel").IsVisible);
        // One series of daily balances, 91 points for the 90 days back plus today, ending at the
        // stored 2500.
        var points = ((IEnumerable<DateTimePoint>)Assert.Single(chart.Series).Values!).ToArray();
        Assert.Equal(91, points.Length);
        Assert.Equal(2500d, points[^1].Value);
        // The first point is the balance at the end of the earliest day, so only bookings after
        // it, from 89 days back through today, are subtracted; compared to two decimals.
        Assert.Equal((double)(2500m - Between(Today.AddDays(-89), Today).Sum(Signed)), points[0].Value!.Value, 2);

        // Hiding the chart is remembered for the workspace, as the reopened window shows.
        Click(Find<Button>(window, "TransactionView2ChartToggleButton"));
        Assert.False(Find<Control>(window, "TransactionView2ChartPanel").IsVisible);

        Click(Named<Button>(window, button => Equals(button.Content, "Spalten")));
        await WaitUntil(() => window.OwnedWindows.Count == 1);
        var settings = (TransactionColumnSettingsWindow)window.OwnedWindows[0];
        // Hides the cost centre column and moves the column listed at index 6 one step up, which
        // the reopened grid shows as the amount column at display index 5.
        settings.Columns.Single(column => column.Key == "costCenter").IsVisible = false;
        settings.FindControl<ListBox>("ColumnsListBox")!.SelectedIndex = 6;
        Click(Named<Button>(settings, button => Equals(button.Content, "↑")));
        Click(Named<Button>(settings, button => Equals(button.Content, "Speichern")));
        // Saving closes the settings window.
        await WaitUntil(() => window.OwnedWindows.Count == 0);
        window.Close();

        // A new window for the same workspace reads the hidden chart, the hidden column and the
        // new order back.
        var reopened = OpenAgain();
        Assert.False(Find<Control>(reopened, "TransactionView2ChartPanel").IsVisible);
        var columns = Find<DataGrid>(reopened, "TransactionsView2Grid").Columns;
        Assert.False(columns.Single(column => Equals(column.Header, "Kostenstelle")).IsVisible);
        Assert.Equal(5, columns.Single(column => Equals(column.Header, "Betrag")).DisplayIndex);
        reopened.Close();
    }

    [AvaloniaFact]
    public async Task A_contact_is_created_from_a_transaction()
    {
        var window = await OpenWithDemoAccountAsync();
        Click(Find<Button>(window, "TransactionsView2NavigationButton"));
        var grid = Find<DataGrid>(window, "TransactionsView2Grid");
        await WaitUntil(() => Rows(grid).Length > 0);
        // The search narrows to a booking with a partner; creating a contact from it switches to
        // the contacts page with the partner's name filled in.
        Type(Find<TextBox>(window, "TransactionView2SearchBox"), "Hausverwaltung");
        Select(grid, Rows(grid)[0]);
        var transaction = (StoredTransaction)P(grid.SelectedItem, "Transaction")!;

        Click(Named<Button>(window, button => Equals(button.Content, "Kontakt aus Umsatz anlegen")));
        Assert.True(Find<Control>(window, "ContactsPage").IsVisible);
        Assert.Equal(transaction.PartnerName, Find<TextBox>(window, "ContactNameBox").Text);
        Click(Find<Button>(window, "SaveContactButton"));
        await WaitUntil(() => Find<TextBlock>(window, "ContactsStatusText").Text == "Kontakt gespeichert.");
        // Exactly one contact is stored, with the booking's partner name and IBAN.
        var contact = Assert.Single(await _store.LoadPaymentContactsAsync());
        Assert.Equal((transaction.PartnerName, transaction.PartnerIban), (contact.Name, contact.Iban));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Income_and_expenses_by_month_match_the_bookings()
    {
        var window = await OpenWithDemoAccountAsync();
        Click(Find<Button>(window, "IncomeExpenseReportNavigationButton"));
        var months = Find<DataGrid>(window, "IncomeExpenseMonthGrid");
        // The default period is twelve calendar months ending with the current one, e.g. from the
        // fourth month of last year when the current month is the third.
        var firstMonth = new DateOnly(Today.Year, Today.Month, 1).AddMonths(-11);
        var bookings = Between(firstMonth, Today);
        // Income sums credit amounts and expenses sum debit amounts, both shown as positive
        // totals.
        await WaitUntil(() => Find<TextBlock>(window, "IncomeExpenseIncomeText").Text == Money(bookings.Where(b => Signed(b) > 0).Sum(b => b.Amount)));
        Assert.Equal(Money(bookings.Where(b => Signed(b) < 0).Sum(b => b.Amount)), Find<TextBlock>(window, "IncomeExpenseExpensesText").Text);
        Assert.Equal(12, Rows(months).Length);
        var chart = Find<CartesianChart>(window, "IncomeExpenseChart");
        // The bars are drawn (they grow in from zero, so frames are taken until they stand).
        await WaitUntil(() => Pixels(window, chart, 0x08795E) > 5000 && Pixels(window, chart, 0xA82725) > 5000);
        // Series 1 holds monthly expenses in month order, each the sum of that month's debits,
        // with 0 for a month without any.
        var expectedExpenses = Enumerable.Range(0, 12).Select(index => firstMonth.AddMonths(index))
            .Select(month => (double)bookings.Where(b => Signed(b) < 0 && b.Date.Year == month.Year && b.Date.Month == month.Month).Sum(b => b.Amount));
        Assert.Equal(expectedExpenses, ColumnValues(chart, 1));

        // The account itself, over last year.
        Find<ComboBox>(window, "IncomeExpenseAccountComboBox").SelectedIndex = 1;
        // Period index 3 selects the previous calendar year, checked against bookings from its
        // first to its last day.
        Find<ComboBox>(window, "IncomeExpensePeriodComboBox").SelectedIndex = 3;
        var lastYear = Between(new DateOnly(Today.Year - 1, 1, 1), new DateOnly(Today.Year - 1, 12, 31));
        Assert.Equal(Money(lastYear.Where(b => Signed(b) > 0).Sum(b => b.Amount)), Find<TextBlock>(window, "IncomeExpenseIncomeText").Text);
        // The result is income minus expenses with an explicit sign and zero unsigned, e.g. -120.5
        // gives -120.50 EUR.
        Assert.Equal($"{lastYear.Sum(Signed):+#,##0.00;-#,##0.00;0.00} EUR", Find<TextBlock>(window, "IncomeExpenseResultText").Text);
        // A full year still has twelve month rows.
        Assert.Equal(12, Rows(months).Length);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Category_report_sums_each_main_category_with_its_partners()
    {
        var window = await OpenWithDemoAccountAsync();
        // Maps each category name to its main category; main categories map to themselves.
        var parents = (await _store.LoadCategoriesAsync()).ToDictionary(category => category.Name, category => category.ParentName ?? category.Name);
        Click(Find<Button>(window, "IncomeExpenseReportNavigationButton"));
        Click(Named<Button>(window, button => Equals(button.Content, "Kategorien")));
        var groups = Find<DataGrid>(window, "CategoryReportGroupGrid");
        var bookings = Between(new DateOnly(Today.Year, Today.Month, 1).AddMonths(-11), Today).Where(b => Signed(b) < 0).ToArray();
        await WaitUntil(() => Rows(groups).Length > 0);

        Assert.Equal(Money(bookings.Sum(b => b.Amount)), Find<TextBlock>(window, "CategoryReportTotalText").Text);
        // Expected sums group the twelve months' debits by main category; a name the store does
        // not know forms its own group.
        var expected = bookings.GroupBy(b => parents.GetValueOrDefault(b.Category, b.Category))
            .ToDictionary(group => group.Key, group => group.Sum(b => b.Amount));
        Assert.Equal(expected, Rows(groups).ToDictionary(group => (string)P(group, "Name")!, group => (decimal)P(group, "Amount")!));
        var pie = Find<PieChart>(window, "CategoryReportPieChart");
        Assert.Equal(expected.Count, pie.Series.Count());

        // The partners of the selected (largest) category add up to it.
        var selected = (CategoryReportGroup)groups.SelectedItem!;
        // The partner grid lists the selected group's partners; their amounts add up to the group,
        // and their names match the distinct partners of its bookings.
        var partners = Rows(Find<DataGrid>(window, "CategoryReportPartnerGrid")).Cast<CategoryReportPartner>().ToArray();
        Assert.Equal(selected.Amount, partners.Sum(partner => partner.Amount));
        Assert.Equal(
            bookings.Where(b => parents.GetValueOrDefault(b.Category, b.Category) == selected.Name).Select(b => b.PartnerName).Distinct().Order(),
            partners.Select(partner => partner.Partner).Order());

        // Direction index 1 switches to income, changing both the total and its label.
        Find<ComboBox>(window, "CategoryReportDirectionComboBox").SelectedIndex = 1;
        var income = Between(new DateOnly(Today.Year, Today.Month, 1).AddMonths(-11), Today).Where(b => Signed(b) > 0).Sum(b => b.Amount);
        Assert.Equal(Money(income), Find<TextBlock>(window, "CategoryReportTotalText").Text);
        Assert.Equal("Einnahmen insgesamt", Find<TextBlock>(window, "CategoryReportTotalLabel").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Counterparty_report_ranks_partners_with_trend_and_bookings()
    {
        var window = await OpenWithDemoAccountAsync();
        Click(Find<Button>(window, "IncomeExpenseReportNavigationButton"));
        Click(Named<Button>(window, button => Equals(button.Content, "Empfänger und Auftraggeber")));
        var ranking = Find<DataGrid>(window, "CounterpartyReportGroupGrid");
        await WaitUntil(() => Rows(ranking).Length > 0);
        var bookings = Between(new DateOnly(Today.Year, Today.Month, 1).AddMonths(-11), Today).Where(b => Signed(b) < 0).ToArray();
        // Partners are ranked by expense sum, largest first, with ties ordered by name.
        var expected = bookings.GroupBy(b => b.PartnerName).Select(group => (group.Key, group.Sum(b => b.Amount)))
            .OrderByDescending(item => item.Item2).ThenBy(item => item.Key).ToArray();

        Assert.Equal(Money(bookings.Sum(b => b.Amount)), Find<TextBlock>(window, "CounterpartyReportTotalText").Text);
        // The count uses the N0 format, e.g. 1,234 in en-US.
        Assert.Equal(expected.Length.ToString("N0"), Find<TextBlock>(window, "CounterpartyReportCountText").Text);
        Assert.Equal(expected, Rows(ranking).Cast<CounterpartyReportGroup>().Select(group => (group.Name, group.Amount)));

        // Selecting the second-ranked partner lists its bookings newest first, and its trend
        // columns sum to its total to two decimals.
        Select(ranking, Rows(ranking)[1]);
        var partner = expected[1].Key;
        Assert.Equal(partner, Find<TextBlock>(window, "CounterpartyReportSelectedNameText").Text);
        var booked = Rows(Find<DataGrid>(window, "CounterpartyReportBookingGrid")).Cast<CounterpartyReportBooking>().ToArray();
        Assert.Equal(bookings.Where(b => b.PartnerName == partner).Select(b => (b.Date, b.Amount)).OrderByDescending(b => b.Date),
            booked.Select(b => (b.Date, b.Amount)));
        var trend = Find<CartesianChart>(window, "CounterpartyReportTrendChart");
        Assert.Equal((double)expected[1].Item2, ColumnValues(trend, 0).Sum(), 2);
        window.Close();
    }
}

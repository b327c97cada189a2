/*
 * Builds the cells of the window's tables in code: text blocks whose text and tooltip are bound by
 * property name to the row object they display, and an edit button routed to the window's
 * contact-edit handler. The bindings are string paths resolved at run time, so renaming a bound
 * property on a row type is not caught by the compiler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using ReflectionBinding = Avalonia.Data.Binding;
using Avalonia.Layout;
using Avalonia.Media;
using FinTs.Core;
using FinTs.Client;
using FinTs.Protocol;
using FinTs.Transport.Http;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.Common;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Finance.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Values follow declaration order, so Bank is 0 and Completed is 7; reordering members changes
    /// these integer values.
    /// </summary>
    private enum SetupStage
    {
        Bank,
        Type,
        Simulation,
        Credentials,
        TanMethod,
        Accounts,
        Manual,
        Completed
    }

    private static TextBlock CreateDisplayNameCell()
    {
        var textBlock = new TextBlock();
        // The path is resolved against the cell's DataContext, so each cell shows the DisplayName
        // of the row it is placed in.
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        return textBlock;
    }

    private static TextBlock CreateAmountCell()
    {
        var textBlock = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        };
        // Styles can target the table-money class; right alignment across the stretched width
        // lines amounts up at the column's right edge.
        textBlock.Classes.Add("table-money");
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("AmountDisplay"));
        return textBlock;
    }

    private static TextBlock CreateStatusCell()
    {
        var textBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0)
        };
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("TableStatusDisplay"));
        // The cell shows the short table status, while the tooltip carries the full status text.
        textBlock.Bind(ToolTip.TipProperty, new ReflectionBinding("StatusDisplay"));
        return textBlock;
    }

    /// <summary>
    /// Not static because it subscribes the window's EditContact_OnClick; each call makes a new
    /// button with its own subscription.
    /// </summary>
    private Button CreateEditContactButton()
    {
        var button = new Button { Content = "Bearbeiten" };
        button.Classes.Add("valtero");
        button.Classes.Add("quiet");
        button.Click += EditContact_OnClick;
        return button;
    }

    private static TextBlock CreateContactNameCell()
    {
        var textBlock = new TextBlock
        {
            Margin = new Thickness(8, 6, 8, 6)
        };
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        return textBlock;
    }
}

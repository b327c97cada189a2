/*
 * Small helpers for the main window: a shared bank icon shape, German labels for bank feedback
 * roles, the pending-amount lookup for an account, and cleaning text for use in PDF file names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FinTs.Client;
using FinTs.Protocol;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;

namespace Finance.Manager;

public partial class MainWindow : Window
{

    /// <summary>
    /// Parsed once and shared by every window; on a 24-unit grid the path draws a roof, three
    /// pillars and a base bar.
    /// </summary>
    private static readonly StreamGeometry BasketBankIcon = StreamGeometry.Parse(
        "M12,2 L2,7 V9 H22 V7 Z M4,11 H6 V18 H4 Z M11,11 H13 V18 H11 Z M18,11 H20 V18 H18 Z M2,20 H22 V22 H2 Z");

    /// <summary>
    /// Any role without its own case, including values added later, shows the generic
    /// "Bankmeldung".
    /// </summary>
    internal static string FormatRole(BankFeedbackRole role) => role switch
    {
        BankFeedbackRole.PrimaryCause => "Ursache",
        BankFeedbackRole.Consequence => "Folge",
        BankFeedbackRole.Summary => "Status",
        _ => "Bankmeldung"
    };

    /// <summary>
    /// Works from the window's stored transaction list, so the result reflects what has been loaded
    /// into it.
    /// </summary>
    private PendingAmountSummary ResolvePendingAmountSummary(StoredAccount account) =>
        account.ResolvePendingAmount(_storedTransactions);


    /// <summary>
    /// Null gives an empty string; only Unicode letters and digits remain, so "Giro-Konto 1"
    /// becomes "GiroKonto1" and umlauts are kept.
    /// </summary>
    internal static string SanitizePdfNamePart(string? value) =>
        string.Concat((value ?? string.Empty).Where(char.IsLetterOrDigit));


}

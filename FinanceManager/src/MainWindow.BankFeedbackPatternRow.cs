using Avalonia.Controls;
using FinDS.Core;
using FinTs.Client;
using FinTs.Core;
using FinTs.Transport.Http;
using Microsoft.Data.Sqlite;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using System.Formats.Asn1;
using System.IO.Compression;
using Avalonia.Controls.Converters;
using Avalonia.Data;
using Avalonia.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Net.Http.Headers;
using FinTs.Protocol;

using HttpClient = System.Net.Http.HttpClient;
namespace Finance.Manager {
public partial class MainWindow : Window {

    private sealed partial record BankFeedbackPatternRow;

}
}

/*
 * Bundles one bank run with its protocol entries and optional stored feedback, and renders them as
 * three timestamped text views: status lines, send lines and bank feedback lines. The support
 * package builder turns a list of such cases into an in-memory ZIP. It writes a README first, then
 * one folder per case named after the sanitized support id, holding a run description and the
 * three views.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Finance.Manager;

public sealed record BankProtocolCase(BankProtocolRun Run, IReadOnlyList<BankProtocolEntry> Entries, IReadOnlyList<StoredBankFeedback>? Feedback = null)
{
    /// <summary>
    /// True when any entry's technical text contains "simulation=true", ignoring case; this
    /// switches the status lines to text derived from the technical text and changes the
    /// empty-feedback message.
    /// </summary>
    public bool IsSimulation => Entries.Any(entry => entry.TechnicalText.Contains("simulation=true", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Takes entries on the Status or Both channel and stamps them in local time to the second.
    /// </summary>
    public string StatusText => string.Join(Environment.NewLine, Entries.Where(entry => entry.Channel is DiagnosticProtocolChannel.Status or DiagnosticProtocolChannel.Both).Select(entry => $"{entry.OccurredAt.ToLocalTime():dd.MM.yyyy HH:mm:ss} · {(IsSimulation ? DiagnosticProtocolRouter.ToCustomerStatus(entry.TechnicalText) : entry.CustomerText)}"));
    /// <summary>
    /// Takes entries on the Send or Both channel with millisecond stamps and the unaltered
    /// technical text.
    /// </summary>
    public string SendText => string.Join(Environment.NewLine, Entries.Where(entry => entry.Channel is DiagnosticProtocolChannel.Send or DiagnosticProtocolChannel.Both).Select(entry => $"{entry.OccurredAt.ToLocalTime():dd.MM.yyyy HH:mm:ss.fff} {entry.TechnicalText}"));
    /// <summary>
    /// Null feedback counts as empty. A Global scope is labelled HIRMG, Segment is labelled HIRMS,
    /// and any other scope is labelled FinTS; the segment reference is appended only when it has a
    /// value.
    /// </summary>
    public string BankFeedbackText => (Feedback ?? []).Count == 0
        ? IsSimulation ? "Für eine lokale Simulation wird erwartungsgemäß keine FinTS-Bankrückmeldung erzeugt." : "Für diesen Vorgang wurde keine strukturierte FinTS-Bankrückmeldung gespeichert."
        : string.Join(Environment.NewLine, (Feedback ?? []).Select(item => $"{item.OccurredAt.ToLocalTime():dd.MM.yyyy HH:mm:ss.fff} · {(item.Scope == FinTs.Protocol.FinTsReturnMessageScope.Global ? "HIRMG" : item.Scope == FinTs.Protocol.FinTsReturnMessageScope.Segment ? "HIRMS" : "FinTS")}{(item.ReferencedSegmentNumber is { } segment ? $" · Bezug Segment {segment}" : string.Empty)} · {item.Code} [{item.MessageClass}] · {item.Text}"));
}

/// <summary>Erstellt ein bewusst anonymisiertes ZIP-Supportpaket.</summary>
public static class BankProtocolSupportPackage
{
    public static byte[] Create(IReadOnlyList<BankProtocolCase> cases)
    {
        ArgumentNullException.ThrowIfNull(cases);
        using var output = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, which must
        // happen before ToArray so the ZIP is complete.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            Write(archive, "README.txt", "IXBAN Supportpaket\nDieses Paket enthält ausschließlich redigierte Status- und Sendeprotokolle.\nPIN, TAN, Benutzerkennungen, vollständige IBAN und rohe FinTS-Nachrichten sind nicht enthalten.\n");
            foreach (var entry in cases)
            {
                var fileSafeId = SafeName(entry.Run.SupportId);
                Write(archive, $"{fileSafeId}/Fall.txt", Describe(entry.Run));
                Write(archive, $"{fileSafeId}/Statusprotokoll.txt", entry.StatusText);
                Write(archive, $"{fileSafeId}/Sendeprotokoll.txt", entry.SendText);
                Write(archive, $"{fileSafeId}/Bankrueckmeldungen.txt", entry.BankFeedbackText);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Missing optional values print as "—", and the payment order id is formatted
    /// culture-independently.
    /// </summary>
    private static string Describe(BankProtocolRun run) => $"Fallnummer: {run.SupportId}\nBank: {run.InstitutionName ?? "—"}\nBLZ: {run.BankCode ?? "—"}\nVorgang: {DiagnosticProtocolRouter.OperationTitle(run.Operation)}\nStatus: {run.State}\nBeginn: {run.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss}\nEnde: {run.CompletedAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") ?? "—"}\nVerknüpfter Zahlungsauftrag: {run.PaymentOrderId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"}\nVerknüpfter Umsatz: {run.TransactionId ?? "—"}\nZusammenfassung: {run.Summary}\n";
    private static void Write(ZipArchive archive, string path, string text)
    {
        // Writes without a BOM; disposing the writer closes the entry stream before the next entry
        // is created.
        using var writer = new StreamWriter(archive.CreateEntry(path, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write(text);
    }
    /// <summary>
    /// Replaces anything but letters, digits, '-' and '_', so "A1/b.c" becomes "A1_b_c".
    /// </summary>
    private static string SafeName(string value) => new([.. value.Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_')]);
}

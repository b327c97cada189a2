/*
 * Turns bank and user parameter data into a per-account report of which payment operations a bank
 * offers and whether the kernel could prepare them. Evaluate re-reads every raw parameter segment
 * once, derives the VoP parameters once from those parsed segments, and then evaluates every
 * account against the fixed operation definitions. A single diagnostics list is passed through all
 * steps and collects warnings in the order they arise. The helpers split the decision into bank
 * availability (advertised versions plus UPD authorization), kernel support (selected version plus
 * pain.001 format), and reading pain formats, lead times and VoP data from parsed segments.
 */
using FinTs.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinTs.Core;

/// <summary>
/// Bewertet Zahlungsoperationen gegen angebotene Parameter und den aktuellen UPD.
/// </summary>
/// <remarks>
/// Der Evaluator sendet keine Nachricht und verarbeitet keine Anfrageinhalte. Er
/// erklärt lediglich, für welche Anfrage welche Kernelversion,
/// Zielzahlungssegmentparameter und welches pain.001-Format verfügbar wären.
/// </remarks>
public static partial class FinTsPaymentCapabilityEvaluator
{
    /// <summary>
    /// Links an operation to its request segment code, the segment that lists its pain formats, and
    /// the segment versions the kernel handles.
    /// </summary>
    private sealed record OperationDefinition(
        FinTsPaymentOperationType Operation,
        string RequestCode,
        string PainParameterCode,
        IReadOnlyList<int> KernelVersions)
    {
        /// <summary>
        /// Derives the parameter segment code from characters 0, 2, 3 and 4 of RequestCode: for
        /// example, "HKIPZ" gives 'H','I','P','Z','S' → "HIIPZS". RequestCode must have at least
        /// five characters, or indexing throws. A new string is built on every access.
        /// </summary>
        public string ParameterCode => string.Create(
            6,
            (RequestCode[0], RequestCode[2], RequestCode[3], RequestCode[4]),
            static (span, state) =>
            {
                span[0] = state.Item1;
                span[1] = 'I';
                span[2] = state.Item2;
                span[3] = state.Item3;
                span[4] = state.Item4;
                span[5] = 'S';
            });
    }

    /// <summary>
    /// Aggregated once per evaluation and shared by every account and operation in the report.
    /// </summary>
    private sealed record VopParameters(
        IReadOnlySet<SegmentCode> ApplicableOperations,
        IReadOnlySet<SegmentCode> OptOutOperations,
        bool SupportsAuthorization,
        IReadOnlyList<string> PaymentStatusReportFormats,
        IReadOnlyList<FinTsVopCheckParameters> CheckParameters);

    /// <summary>
    /// Record value equality lets Distinct in ReadPainOfferings drop repeated format/descriptor
    /// pairs.
    /// </summary>
    private sealed record PainOffering(
        string Format,
        string Descriptor);

    /// <summary>
    /// Unlike PainOffering, Format can hold null at runtime, because NormalizePainDescriptor
    /// returns null when it finds no "pain." text; those candidates are filtered out before they
    /// become offerings.
    /// </summary>
    private sealed record PainOfferingCandidate(
        string Format,
        string Descriptor);

    /// <summary>
    /// The list order sets the order of operations for each account in the report. Several
    /// operations share HISPAS, so they read the same pain format offering.
    /// </summary>
    private static readonly IReadOnlyList<OperationDefinition> Definitions =
    [
        new(FinTsPaymentOperationType.CreditTransfer, "HKCCS", "HISPAS", [1]),
        new(FinTsPaymentOperationType.InstantPayment, "HKIPZ", "HIIPZS", [1]),
        new(FinTsPaymentOperationType.ScheduledCreditTransfer, "HKCSE", "HISPAS", [1]),
        new(FinTsPaymentOperationType.StandingOrder, "HKCDE", "HISPAS", [1]),
        new(FinTsPaymentOperationType.AccountTransfer, "HKCUM", "HICUMS", [1])
    ];

    private static readonly string[] PainPreference =
    [
        "pain.001.001.09",
        "pain.001.001.03",
        "pain.001.003.03"
    ];

    /// <summary>
    /// Bewertet extern verfügbare BPD/UPD-Parameter.
    /// </summary>
    public static FinTsPaymentCapabilityReport Evaluate(FinTsParameterData parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The raw parameter data is normalized into a profile first, so both overloads go through
        // the same evaluation.
        return Evaluate(FinTsCapabilityProfileBuilder.Build(parameters));
    }

    /// <summary>
    /// Bewertet ein bereits normalisiertes Parameterprofil.
    /// </summary>
    public static FinTsPaymentCapabilityReport Evaluate(FinTsCapabilityProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var diagnostics = new List<FinTsCapabilityDiagnostic>();
        // Segments that fail to parse are dropped with a warning, so later lookups see them as
        // absent rather than failing.
        var segments = ParseSegments(profile.Parameters.AllSegments, diagnostics);
        var vop = ReadVopParameters(segments, diagnostics);
        // ToArray runs the lazy Select now, so every account's diagnostics are in the list before
        // the report receives it, and each account is evaluated only once.
        var accounts = profile.Accounts
            .Select(account => EvaluateAccount(profile, account, segments, vop, diagnostics))
            .ToArray();
        return new FinTsPaymentCapabilityReport(accounts, profile.TanMethods, diagnostics);
    }

    private static FinTsAccountPaymentCapabilities EvaluateAccount(
        FinTsCapabilityProfile profile,
        FinTsAccountCapability account,
        IReadOnlyList<FinTsParsedSegment> segments,
        VopParameters vop,
        List<FinTsCapabilityDiagnostic> diagnostics)
    {
        // Produces one entry per definition in Definitions order; ToArray fixes the diagnostics
        // side effects at this point.
        var operations = Definitions.Select(definition =>
            EvaluateOperation(profile, account, definition, segments, vop, diagnostics)).ToArray();
        return new FinTsAccountPaymentCapabilities(account.Account, operations);
    }

    private static FinTsKernelPaymentSupport DetermineKernelSupport(
        OperationDefinition definition,
        int? selectedVersion,
        string? preferredPainFormat)
    {
        // Only these three exact, already normalized strings count; null or any other pain.001
        // variant yields false.
        var painSupported = preferredPainFormat is "pain.001.001.03"
            or "pain.001.001.09"
            or "pain.001.003.03";
        // The pattern "CreditTransfer or InstantPayment" is grouped before the &&, so all three
        // conditions must hold: for example, StandingOrder with version 1 and "pain.001.001.09"
        // still gives CapabilityEvaluationOnly.
        return definition.Operation is FinTsPaymentOperationType.CreditTransfer
            or FinTsPaymentOperationType.InstantPayment
            && selectedVersion == 1 && painSupported
                ? FinTsKernelPaymentSupport.PreparationSupported
                : FinTsKernelPaymentSupport.CapabilityEvaluationOnly;
    }

    private static FinTsBankPaymentAvailability DetermineBankAvailability(
        OperationDefinition definition,
        IReadOnlyList<int> advertisedVersions,
        FinTsAuthorizationStatus authorization,
        List<FinTsCapabilityDiagnostic> diagnostics)
    {
        // No BPD version advertised: the result depends only on whether the UPD contradicts that
        // absence.
        if (advertisedVersions.Count == 0)
        {
            // The UPD allows an operation whose BPD segment is missing, so the conflict is
            // reported as Unknown. NotAllowed and Unknown authorization both fall through to
            // NotAdvertised without a diagnostic.
            if (authorization == FinTsAuthorizationStatus.Allowed)
            {
                diagnostics.Add(new FinTsCapabilityDiagnostic(
                    "payment.bpd-upd-conflict",
                    FinTsCapabilityDiagnosticSeverity.Warning,
                    $"UPD erlaubt {definition.RequestCode}, aber das zugehörige BPD-Segment fehlt.",
                    definition.Operation));
                return FinTsBankPaymentAvailability.Unknown;
            }
            return FinTsBankPaymentAvailability.NotAdvertised;
        }

        // From here on, at least one version is advertised, so only the authorization decides the
        // result.
        if (authorization == FinTsAuthorizationStatus.NotAllowed)
        {
            return FinTsBankPaymentAvailability.NotAuthorized;
        }
        if (authorization == FinTsAuthorizationStatus.Unknown)
        {
            diagnostics.Add(new FinTsCapabilityDiagnostic(
                "payment.upd-inconclusive",
                FinTsCapabilityDiagnosticSeverity.Warning,
                $"Die UPD-Freigabe für {definition.RequestCode} ist nicht eindeutig.",
                definition.Operation));
            return FinTsBankPaymentAvailability.Unknown;
        }
        return FinTsBankPaymentAvailability.Available;
    }

    private static void AddKernelCompatibilityDiagnostics(
        OperationDefinition definition,
        FinTsBankPaymentAvailability bankAvailability,
        int? selectedVersion,
        string[] painFormats,
        string? preferredPainFormat,
        List<FinTsCapabilityDiagnostic> diagnostics)
    {
        // Compatibility warnings are only raised for operations the bank actually makes available,
        // to avoid noise for operations that are unavailable anyway.
        if (bankAvailability != FinTsBankPaymentAvailability.Available)
        {
            return;
        }

        // A null version means none of the advertised versions matched the kernel's list. The pain
        // checks are skipped because they would add nothing more.
        if (selectedVersion is null)
        {
            diagnostics.Add(new FinTsCapabilityDiagnostic(
                "payment.segment-version-unsupported",
                FinTsCapabilityDiagnosticSeverity.Warning,
                $"Keine von der Bank angebotene {definition.RequestCode}-Version wird vom Kernel unterstützt.",
                definition.Operation));
            return;
        }

        // The two pain warnings exclude each other: no format announced at all, or formats
        // announced but none of them usable by the kernel.
        if (painFormats.Length == 0)
        {
            diagnostics.Add(new FinTsCapabilityDiagnostic(
                "payment.pain-format-missing",
                FinTsCapabilityDiagnosticSeverity.Warning,
                $"Für {definition.RequestCode} wurde kein pain.001-Format angekündigt.",
                definition.Operation));
        }
        else if (preferredPainFormat is null)
        {
            diagnostics.Add(new FinTsCapabilityDiagnostic(
                "payment.pain-format-unsupported",
                FinTsCapabilityDiagnosticSeverity.Warning,
                $"Keines der für {definition.RequestCode} angebotenen pain.001-Formate wird vom Kernel unterstützt.",
                definition.Operation));
        }
    }

    private static List<FinTsParsedSegment> ParseSegments(
        IEnumerable<FinTsRawSegmentSnapshot> snapshots,
        List<FinTsCapabilityDiagnostic> diagnostics)
    {
        var parsed = new List<FinTsParsedSegment>();
        foreach (var snapshot in snapshots)
        {
            try
            {
                // Each snapshot must re-read into exactly one frame. Zero or several frames are
                // treated as ambiguous and skipped with a warning. Only FinTsSyntaxException is
                // caught; any other exception propagates out of Evaluate.
                var frames = FinTsFrameReader.Read(snapshot.WireBytes.Span);
                if (frames.Count == 1)
                {
                    parsed.Add(FinTsElementReader.Read(frames[0]));
                }
                else
                {
                    diagnostics.Add(new(
                        "payment.parameter-frame-count",
                        FinTsCapabilityDiagnosticSeverity.Warning,
                        $"Parametersegment {snapshot.Header.Code} konnte nicht eindeutig gelesen werden."));
                }
            }
            catch (FinTsSyntaxException)
            {
                diagnostics.Add(new(
                    "payment.parameter-syntax",
                    FinTsCapabilityDiagnosticSeverity.Warning,
                    $"Parametersegment {snapshot.Header.Code} konnte nicht erneut strukturiert gelesen werden."));
            }
        }
        return parsed;
    }

    private static PainOffering[] ReadPainOfferings(
        IEnumerable<FinTsParsedSegment> segments,
        string parameterCode)
    {
        // Collects every non-empty, non-binary element from all segments with the given code,
        // whatever its field position. Descriptors without "pain." normalize to null; the
        // null-aware StartsWith check drops them, and the ! only silences the compiler.
        // Non-pain.001 formats such as pain.002 are dropped too.
        return [.. segments
            .Where(segment => segment.Header.Code.Value == parameterCode)
            .SelectMany(segment => segment.Fields)
            .SelectMany(group => group.Elements)
            .Where(element => !element.IsEmpty && !element.TryGetBinary(out _))
            .Select(element => element.DecodeText())
            .Select(descriptor => new PainOfferingCandidate(
                NormalizePainDescriptor(descriptor)!,
                descriptor))
            .Where(offering => offering.Format?.StartsWith("pain.001.", StringComparison.Ordinal) == true)
            .Select(offering => new PainOffering(offering.Format, offering.Descriptor))
            .Distinct()];
    }

    private static string? NormalizePainDescriptor(string value)
    {
        // The search ignores case and keeps everything from the first "pain." to the end. For
        // example, "urn:x:PAIN.001.003.03.XSD" becomes "pain.001.003.03" after the suffix is cut
        // and the text is lower-cased.
        var index = value.IndexOf("pain.", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        var descriptor = value[index..];
        if (descriptor.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase))
        {
            descriptor = descriptor[..^4];
        }
        return descriptor.ToLowerInvariant();
    }

    private static (int? Minimum, int? Maximum) ReadLeadTime(
        IEnumerable<FinTsParsedSegment> segments,
        string parameterCode)
    {
        // Only the first segment with the code is used. The lead times are expected as the first
        // two elements of field index 3; if anything is missing, both values are null.
        var segment = segments.FirstOrDefault(item => item.Header.Code.Value == parameterCode);
        if (segment is null || segment.Fields.Count < 4 || segment.Fields[3].Elements.Count < 2)
        {
            return (null, null);
        }
        return (
            ReadOptionalInteger(segment.Fields[3].Elements[0]),
            ReadOptionalInteger(segment.Fields[3].Elements[1]));
    }

    private static int? ReadOptionalInteger(FinTsDataElement element)
    {
        // Empty or non-numeric text yields null instead of throwing, so a malformed lead time only
        // becomes unknown.
        return int.TryParse(element.DecodeText(), out var value) ? value : null;
    }

    private static VopParameters ReadVopParameters(
        IReadOnlyList<FinTsParsedSegment> segments,
        List<FinTsCapabilityDiagnostic> diagnostics)
    {
        var applicable = new HashSet<SegmentCode>();
        var optOut = new HashSet<SegmentCode>();
        var statusReportFormats = new HashSet<string>(StringComparer.Ordinal);
        var checkParameters = new List<FinTsVopCheckParameters>();
        // The mere presence of any HIVPAS segment marks authorization as supported; its content is
        // not read.
        var supportsAuthorization = segments.Any(item => item.Header.Code.Value == "HIVPAS");

        foreach (var segment in segments.Where(item => item.Header.Code.Value == "HIVPPS"))
        {
            try
            {
                // Each HIVPPS segment is decoded on its own, so one invalid segment is reported
                // and skipped while the others still count.
                var decoded = FinTsVopCheckParametersCodec.Decode(segment);
                checkParameters.Add(decoded);
                applicable.UnionWith(decoded.RequiredPaymentOrderCodes);
                // The status report descriptor goes through the same normalization as pain
                // formats, and only pain.002 results are kept. The set removes duplicates across
                // segments.
                if (NormalizePainDescriptor(decoded.PaymentStatusReportDescriptor) is { } statusDescriptor
                    && statusDescriptor.StartsWith("pain.002.", StringComparison.Ordinal))
                {
                    statusReportFormats.Add(statusDescriptor);
                }
            }
            catch (FinTsSyntaxException)
            {
                diagnostics.Add(new(
                    "payment.vop-parameters-invalid",
                    FinTsCapabilityDiagnosticSeverity.Warning,
                    $"HIVPPS v{segment.Header.Version} konnte nicht typisiert dekodiert werden."));
            }
        }

        foreach (var segment in segments.Where(item => item.Header.Code.Value == "HIVOOS"))
        {
            // Request codes are read from field index 3, skipping its first element. Segments with
            // fewer than four fields add nothing.
            if (segment.Fields.Count >= 4)
            {
                AddRequestCodes(segment.Fields[3].Elements.Skip(1), optOut);
            }
        }

        return new VopParameters(
            applicable,
            optOut,
            supportsAuthorization,
            [.. statusReportFormats.Order(StringComparer.Ordinal)],
            checkParameters);
    }

    private static void AddRequestCodes(
        IEnumerable<FinTsDataElement> elements,
        HashSet<SegmentCode> target)
    {
        foreach (var element in elements.Where(item => !item.IsEmpty && !item.TryGetBinary(out _)))
        {
            var value = element.DecodeText();
            // Only five-character texts starting with "HK" are accepted, for example "HKCCS";
            // anything else is silently ignored.
            if (value.Length == 5 && value.StartsWith("HK", StringComparison.Ordinal))
            {
                target.Add(new SegmentCode(value));
            }
        }
    }

    private static FinTsVopCapability CreateVopCapability(
        SegmentCode requestCode,
        VopParameters parameters)
    {
        var applicable = parameters.ApplicableOperations.Contains(requestCode);
        var optOut = parameters.OptOutOperations.Contains(requestCode);
        // A HIVPPS evidence entry is always added, stating either relevance or non-relevance, so
        // the report explains both outcomes.
        var evidence = new List<FinTsCapabilityEvidence>
        {
            new(
                "HIVPPS",
                applicable
                    ? $"{requestCode} ist als VoP-relevant angekündigt."
                    : $"{requestCode} ist nicht als VoP-relevant angekündigt.")
        };
        if (optOut)
        {
            evidence.Add(new(
                "HIVOOS",
                $"Opt-out ist für {requestCode} angekündigt."));
        }
        // Authorization support is reported only for applicable operations. CheckParameters takes
        // the first decoded HIVPPS in segment order that lists this request code, or null if none
        // does.
        return new FinTsVopCapability(
            applicable,
            applicable && parameters.SupportsAuthorization,
            optOut,
            parameters.PaymentStatusReportFormats,
            evidence)
        {
            CheckParameters = parameters.CheckParameters.FirstOrDefault(item =>
                item.RequiredPaymentOrderCodes.Contains(requestCode))
        };
    }
}

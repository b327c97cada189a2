using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>
/// In-memory discovery state. It retains the current complete snapshot and the
/// incomplete response data observed before another BPD/UPD transmission.
/// </summary>
public sealed class FinTsParameterState
{
    private static readonly SegmentCode UserParametersCode = new("HIUPA");
    private static readonly SegmentCode AccountInformationCode = new("HIUPD");

    private FinTsParameterData? _accumulated;

    /// <summary>
    /// Current complete snapshot, or <see langword="null"/> before discovery completes.
    /// One instance remains readable from many threads; replacement is a reference assignment.
    /// </summary>
    public FinTsParameterSnapshot? Current { get; private set; }

    /// <summary>
    /// Applies the initialization evaluation. The caller must invoke this only after
    /// it has verified that returned HIRMG/HIRMS responses belong to its own message.
    /// </summary>
    public FinTsParameterUpdateResult Apply(
        FinTsInitializationEvaluation evaluation,
        DateTimeOffset receivedAt)
    {
        ArgumentNullException.ThrowIfNull(evaluation);

        // Rejected and empty responses leave both the current snapshot and the accumulated partial
        // data untouched.
        if (evaluation.Status == FinTsInitializationEvaluationStatus.Rejected)
        {
            return new(FinTsParameterUpdateStatus.ResponseRejected, Current);
        }

        if (evaluation.Parameters is null)
        {
            return new(FinTsParameterUpdateStatus.ResponseIncomplete, Current);
        }

        // Partial responses are merged with earlier ones, so HIBPA and HIUPA may arrive in
        // separate messages.
        var accumulated = FinTsParameterDataMerger.Merge(
            _accumulated,
            evaluation.Parameters);
        if (accumulated.BankParameters is null || accumulated.UserParameters is null)
        {
            // Incomplete data is kept for the next response and never published as Current.
            _accumulated = accumulated;
            return new(FinTsParameterUpdateStatus.ResponseIncomplete, Current);
        }

        var candidate = new FinTsParameterSnapshot(accumulated, receivedAt);
        if (Current is null)
        {
            Current = candidate;
            // After a snapshot is published, accumulation restarts from it rather than from the
            // partial data.
            _accumulated = candidate.Parameters;
            return new(FinTsParameterUpdateStatus.Applied, Current);
        }

        // A lower version on either side makes the whole response stale, even if the other side is
        // newer.
        if (candidate.BankParameterVersion < Current.BankParameterVersion ||
            candidate.UserParameterVersion < Current.UserParameterVersion)
        {
            return new(FinTsParameterUpdateStatus.Stale, Current);
        }

        bool sameBank = candidate.BankParameterVersion == Current.BankParameterVersion;
        bool sameUser = candidate.UserParameterVersion == Current.UserParameterVersion;
        // Equal version numbers with different bytes are a conflict; for example, bank version 12
        // in both but a changed HIKAZS segment is refused rather than applied.
        bool conflicts = (sameBank && !BankDataEquals(candidate.Parameters, Current.Parameters)) ||
            (sameUser && !UserDataEquals(candidate.Parameters, Current.Parameters));
        if (conflicts)
        {
            return new(FinTsParameterUpdateStatus.ConflictingVersion, Current);
        }

        if (sameBank && sameUser)
        {
            // Dropping the candidate and reseeding from Current keeps identical resends from
            // growing the accumulated data.
            _accumulated = Current.Parameters;
            return new(FinTsParameterUpdateStatus.Unchanged, Current);
        }

        // At least one side has a higher version and any side with an equal version matched byte
        // for byte, so the candidate replaces Current.
        Current = candidate;
        _accumulated = candidate.Parameters;
        return new(FinTsParameterUpdateStatus.Applied, Current);
    }

    /// <summary>
    /// Anything that is not HIUPA or HIUPD counts as bank data, including segments the parser did
    /// not recognise.
    /// </summary>
    private static bool BankDataEquals(
        FinTsParameterData left,
        FinTsParameterData right) =>
        SegmentsEqual(
            left.AllSegments.Where(segment => !IsUserSegment(segment)),
            right.AllSegments.Where(segment => !IsUserSegment(segment)));

    private static bool UserDataEquals(
        FinTsParameterData left,
        FinTsParameterData right) =>
        SegmentsEqual(
            left.AllSegments.Where(IsUserSegment),
            right.AllSegments.Where(IsUserSegment));

    private static bool IsUserSegment(FinTsRawSegmentSnapshot segment) =>
        segment.Header.Code == UserParametersCode ||
        segment.Header.Code == AccountInformationCode;

    /// <summary>
    /// Compares in order by raw wire bytes, so reordered but otherwise equal segments count as
    /// different.
    /// </summary>
    private static bool SegmentsEqual(
        IEnumerable<FinTsRawSegmentSnapshot> left,
        IEnumerable<FinTsRawSegmentSnapshot> right)
    {
        using var leftEnumerator = left.GetEnumerator();
        using var rightEnumerator = right.GetEnumerator();

        while (leftEnumerator.MoveNext())
        {
            if (!rightEnumerator.MoveNext() ||
                !leftEnumerator.Current.WireBytes.Span.SequenceEqual(
                    rightEnumerator.Current.WireBytes.Span))
            {
                return false;
            }
        }

        // Left is exhausted, so the sequences are equal only if right has no extra segment.
        return !rightEnumerator.MoveNext();
    }
}

/// <summary>
/// Result of applying one parameter response.
/// </summary>
public sealed record FinTsParameterUpdateResult(
    FinTsParameterUpdateStatus Status,
    FinTsParameterSnapshot? Current);

/// <summary>
/// A human-readable capability fact without a numeric priority.
/// </summary>
public sealed record FinTsCapabilityEvidence(string Source, string Detail);

/// <summary>
/// A human-readable parameter or client translation diagnostic.
/// </summary>
public sealed record FinTsCapabilityDiagnostic(
    string Code,
    FinTsCapabilityDiagnosticSeverity Severity,
    string Message,
    FinTsPaymentOperationType? Operation = null);

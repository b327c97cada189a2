/*
 * Two immutable records hold a directory review: one counts candidates by category, PIN/TAN URL
 * presence and match kind, and the other adds a timestamp and the candidate list.
 */
using System;
using System.Collections.Generic;

namespace FinDS.Core;

public sealed record FinDsDirectoryReviewSummary(
    int SourceRecords,
    int TotalCandidates,
    int MergedSourceRecords,
    int NewCandidates,
    int UpdateCandidates,
    int CurrentCandidates,
    int ConflictCandidates,
    int RemovedCandidates,
    int WithPinTanUrl,
    int WithoutPinTanUrl,
    int MatchedByBankCodeAndBic,
    int MatchedByBankCodeOnly);

/// <summary>
/// Record equality compares Candidates by list reference, not by its elements.
/// </summary>
public sealed record FinDsDirectoryReviewSnapshot(
    DateTimeOffset PreparedAt,
    FinDsDirectoryReviewSummary Summary,
    IReadOnlyList<FinDsDirectoryCandidate> Candidates);

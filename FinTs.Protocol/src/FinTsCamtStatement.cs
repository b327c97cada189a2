/*
 * Immutable records for a CAMT statement exchange: the request carries the account, accepted
 * formats, an optional date range, an entry limit and a continuation token; the response holds
 * booked and pending documents as raw byte buffers.
 */
using System;
using System.Collections.Generic;

namespace FinTs.Protocol;

public sealed record FinTsCamtStatementRequest(
    int SegmentNumber,
    FinTsBalanceAccountReference Account,
    IReadOnlyList<string> SupportedFormats,
    bool AllAccounts,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    int? MaximumEntries = null,
    string? ContinuationToken = null);

public sealed record FinTsCamtStatementResponse(
    int SegmentNumber,
    FinTsBalanceAccountReference Account,
    string Format,
    IReadOnlyList<ReadOnlyMemory<byte>> BookedDocuments,
    IReadOnlyList<ReadOnlyMemory<byte>> PendingDocuments);

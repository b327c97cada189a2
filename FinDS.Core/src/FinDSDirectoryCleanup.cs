using System;
using System.Collections.Generic;

namespace FinDS.Core;

/// <summary>
/// Stores one directory row using the same fields as the Bundesbank source and FinDS.mdb.
/// </summary>
public sealed record FinDsDirectoryRecord(
    long? DatabaseId,
    string BankCode,
    string Bic,
    string InstitutionName,
    string ShortName,
    string City,
    string PinTanUrl,
    string FinTsVersion,
    string Status = "active",
    bool PreferredForBankCode = false,
    DateTimeOffset? ChangedAt = null);

/// <summary>
/// Stores one PIN/TAN network entry from the Bundesbank export.
/// </summary>
public sealed record FinDsDirectoryAccessProfile(
    string Bic,
    string Url,
    string FinTsVersion,
    string InstitutionName);

/// <summary>
/// Stores the Bundesbank source facts used by a cleanup candidate.
/// </summary>
public sealed record FinDsDirectoryEvidence(
    string BundesbankRecordNumber,
    string BundesbankCharacteristic,
    string BundesbankInstitutionName,
    IReadOnlyList<FinDsDirectoryAccessProfile> AccessProfiles);

/// <summary>
/// Describes one directory row that needs an explicit action.
/// </summary>
public sealed record FinDsDirectoryCandidate(
    string Id,
    FinDsDirectoryCandidateStatus Status,
    FinDsDirectoryRecord ProposedRecord,
    FinDsDirectoryRecord ExistingRecord,
    string Note,
    FinDsDirectoryMappingKind MappingKind = FinDsDirectoryMappingKind.NoUrl,
    FinDsDirectoryEvidence Evidence = null);

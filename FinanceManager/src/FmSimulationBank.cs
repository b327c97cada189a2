/*
 * Defines a fixed simulation bank and the records describing its demo accounts and transactions. A
 * directory entry for the simulation bank is appended to official FinDS records and recognised
 * again by code and name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Finance.Manager;

public static class FmSimulationBank
{
    public const string ConnectionId = "fm-simulation-bank";
    public const string InstitutionName = "FM Testbank";
    public const string BankCode = "99999999";
    public const string Bic = "FMTESTB1XXX";
    public const string Iban = "DE93999999990000000001";
    public const string AccountNumber = "0000000001";
    public const decimal InitialBalance = 10000m;

    /// <summary>
    /// Uses "Simulation" as the city and leaves the postal code and PIN/TAN URL empty.
    /// </summary>
    public static FinDsBankRecord DirectoryRecord { get; } = new(
        BankCode,
        Bic,
        InstitutionName,
        string.Empty,
        "Simulation",
        string.Empty);

    /// <summary>
    /// A null record returns false. Both the bank code and the institution name must match
    /// ordinally, and the BIC is not compared.
    /// </summary>
    public static bool IsDirectoryRecord(FinDsBankRecord bank)
        => bank is not null &&
           string.Equals(bank.BankCode, BankCode, StringComparison.Ordinal) &&
           string.Equals(bank.InstitutionName, InstitutionName, StringComparison.Ordinal);

    /// <summary>
    /// Appends the simulation entry at the end without removing an official record that carries the
    /// same bank code.
    /// </summary>
    public static IEnumerable<FinDsBankRecord> MergeWith(
        IEnumerable<FinDsBankRecord> officialRecords)
        => officialRecords.Append(DirectoryRecord);
}

public sealed record SimulationAccountDefinition(
    string AccountName,
    string OwnerName,
    string AccountNumber,
    StoredAccountKind Kind,
    decimal InitialValue)
{
    /// <summary>
    /// Computed from the simulation bank code and this account's number on every access, not
    /// stored.
    /// </summary>
    public string Iban => GermanIban.Create(FmSimulationBank.BankCode, AccountNumber);
}

public sealed record FmSimulationDemoTransaction(
    string Id,
    DateOnly Date,
    decimal Amount,
    FinTs.Core.FinTsCreditDebitIndicator CreditDebitIndicator,
    string PartnerName,
    string PartnerIban,
    string RemittanceInformation,
    string Category,
    string BankTransactionCode);

public sealed record FmSimulationDemoDataSet(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<FmSimulationDemoTransaction> Transactions);

/*
 * Holds one country's IBAN format rule: its length and patterns, the offsets and lengths of the
 * bank, branch, account and check-digit parts, its validity dates and its source import.
 */
namespace FinDS.Core;

public sealed record IbanCountryRule(
    string Id,
    string CountryCode,
    string CountryName,
    int IbanLength,
    string IbanPattern,
    string BbanPattern,
    string BankIdentifierScheme,
    int BankIdentifierOffset,
    int BankIdentifierLength,
    int? BranchIdentifierOffset,
    int? BranchIdentifierLength,
    int AccountNumberOffset,
    int AccountNumberLength,
    int? NationalCheckDigitOffset,
    int? NationalCheckDigitLength,
    string RuleVersion,
    DateOnly ValidFrom,
    DateOnly? ValidTo,
    string SourceImportId);

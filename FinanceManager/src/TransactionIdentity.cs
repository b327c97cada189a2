using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FinTs.Core;

namespace Finance.Manager;

/// <summary>
/// Stable id of a bank transaction, so the same booking downloaded again updates its row instead
/// of adding one.
/// </summary>
public static class TransactionIdentity
{
    /// <summary>
    /// Hashes the fields a bank keeps when a booking moves from pending to booked: the booking
    /// status and booking date are left out, so a pending entry and its booked form share one id.
    /// Direction and amount are included, so the debit and credit side of one transfer differ.
    /// </summary>
    public static string Of(FinTsCamtTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        var material = string.Join(
            '\u001f',
            transaction.CreditDebitIndicator.ToString(),
            transaction.IsReversal ? "1" : "0",
            transaction.Amount?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty,
            transaction.Currency?.ToUpperInvariant() ?? string.Empty,
            transaction.ValueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            transaction.AccountServicerReference ?? string.Empty,
            transaction.EndToEndId ?? string.Empty,
            transaction.PartnerIban ?? string.Empty,
            transaction.PartnerName ?? string.Empty,
            transaction.RemittanceInformation ?? string.Empty,
            transaction.BankTransactionCode ?? string.Empty);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}

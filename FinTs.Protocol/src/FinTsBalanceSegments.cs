namespace FinTs.Protocol;

/// <summary>
/// A booked or pending HISAL balance entry with its required date and optional time.
/// </summary>
/// <param name="Amount">The signed balance amount.</param>
/// <param name="Date">The required balance date.</param>
/// <param name="Time">The optional balance time.</param>
public sealed record FinTsSignedBalance(FinTsMoney Amount, DateOnly Date, TimeOnly? Time = null);

/// <summary>
/// A decoded bank-to-customer HISAL balance response.
/// </summary>
/// <param name="SegmentNumber">The response segment number.</param>
/// <param name="SegmentVersion">The response segment version.</param>
/// <param name="Account">The decoded account reference.</param>
/// <param name="AccountProductName">The account product name, descriptor, or customer designation.</param>
/// <param name="AccountCurrency">The bank-supplied three-letter account currency.</param>
/// <param name="BookedBalance">The optional booked account balance.</param>
/// <param name="PendingBalance">The optional pending account balance.</param>
/// <param name="CreditLine">The optional granted credit line.</param>
/// <param name="AvailableAmount">The optional available amount.</param>
/// <param name="UsedAmount">The optional used amount.</param>
/// <param name="Overdraft">The optional overdraft or cover value.</param>
/// <param name="BookingDate">The optional booked-balance date.</param>
/// <param name="BookingTime">The optional booked-balance time.</param>
/// <param name="DueDate">The optional future value date.</param>
/// <param name="GarnishableAtNextMonth">Optional bank-specific garnishable amount.</param>
public sealed record FinTsBalanceResponse(
    int SegmentNumber,
    int SegmentVersion,
    FinTsBalanceAccountReference Account,
    string AccountProductName,
    string AccountCurrency,
    FinTsSignedBalance? BookedBalance,
    FinTsSignedBalance? PendingBalance,
    FinTsMoney? CreditLine,
    FinTsMoney? AvailableAmount,
    FinTsMoney? UsedAmount,
    FinTsMoney? Overdraft,
    DateOnly? BookingDate,
    TimeOnly? BookingTime,
    DateOnly? DueDate,
    FinTsMoney? GarnishableAtNextMonth = null);

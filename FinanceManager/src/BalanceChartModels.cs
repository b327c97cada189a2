namespace Finance.Manager;

/// <summary>
/// Balance is the stored balance at the end of BalanceDate.
/// </summary>
public sealed record BalanceChartAccount(
    long Id,
    string Name,
    decimal Balance,
    string Currency,
    DateOnly BalanceDate);

public sealed record BalanceChartTransaction(
    long AccountId,
    DateOnly Date,
    decimal SignedAmount,
    string Currency);

public sealed record BalanceChartPoint(
    DateOnly Date,
    decimal Balance);

/// <summary>
/// AccountId is null for a series that sums several accounts.
/// </summary>
public sealed record BalanceChartSeries(
    string Name,
    string Currency,
    IReadOnlyList<BalanceChartPoint> Points,
    long? AccountId,
    bool IsTotal);

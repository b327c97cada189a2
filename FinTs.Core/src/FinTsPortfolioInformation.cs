namespace FinTs.Core;

using System;
using System.Collections.Generic;
using FinTs.Protocol;

/// <summary>Describes the result of a portfolio evaluation request.</summary>
/// <param name="Status">Whether the portfolio was evaluated or deferred.</param>
/// <param name="Portfolios">Evaluated portfolio summaries.</param>
/// <param name="ReturnMessages">Return messages reported by the bank.</param>
/// <param name="ContinuationToken">Ticket for a deferred evaluation, when the bank supplied one.</param>
public sealed record FinTsPortfolioEvaluation(
    FinTsPortfolioEvaluationStatus Status,
    IReadOnlyList<FinTsPortfolioSummary> Portfolios,
    IReadOnlyList<FinTsReturnMessage> ReturnMessages,
    string? ContinuationToken = null);

/// <summary>Describes a monetary amount together with an ISO-4217 currency code.</summary>
/// <param name="Value">Numeric amount in the supplied currency.</param>
/// <param name="Currency">ISO-4217 currency code (for example, <c>EUR</c>).</param>
public sealed record FinTsPortfolioMoney(decimal Value, string Currency);

/// <summary>Describes the price of a portfolio position.</summary>
/// <param name="Value">Numeric price value.</param>
/// <param name="Currency">Currency code of the price.</param>
/// <param name="IsPercentage">Whether the value is a percentage rather than a price per quantity unit.</param>
/// <param name="Date">Date of the price observation, when supplied by the bank.</param>
public sealed record FinTsPortfolioPrice(decimal Value, string Currency, bool IsPercentage, DateOnly? Date);

/// <summary>Describes a single portfolio holding.</summary>
/// <param name="Isin">International Securities Identification Number.</param>
/// <param name="Identifier">Additional security identifier supplied by the bank.</param>
/// <param name="Name">Human-readable instrument name.</param>
/// <param name="Quantity">Holding quantity or nominal amount, depending on <paramref name="QuantityType"/>.</param>
/// <param name="QuantityType">Marker describing the unit of <paramref name="Quantity"/>.</param>
/// <param name="MarketPrice">Price of the holding.</param>
/// <param name="MarketValue">Current market value of the holding.</param>
public sealed record FinTsPortfolioPosition(
    string Isin,
    string Identifier,
    string Name,
    decimal Quantity,
    string QuantityType,
    FinTsPortfolioPrice MarketPrice,
    FinTsPortfolioMoney MarketValue);

/// <summary>Describes the portfolio of one depot account.</summary>
/// <param name="DepotAccount">Depot account to which this summary belongs.</param>
/// <param name="StatementDate">Statement date supplied by the bank.</param>
/// <param name="HasHoldings">Whether the bank reports any holdings for this depot account.</param>
/// <param name="TotalValue">Total depot value.</param>
/// <param name="Positions">Holding positions in this account.</param>
/// <param name="TotalValueIsStatementTotal">Whether <paramref name="TotalValue"/> is the total reported by the bank.</param>
public sealed record FinTsPortfolioSummary(
    string DepotAccount,
    DateOnly? StatementDate,
    bool? HasHoldings,
    FinTsPortfolioMoney TotalValue,
    IReadOnlyList<FinTsPortfolioPosition> Positions,
    bool TotalValueIsStatementTotal = false);

/*
 * Carries the outcome of one probe run against a bank access as an immutable positional record. It
 * holds the initialization and dialog-end statuses, the capability and bank access profiles and
 * the number of transport requests. Optional slots hold results for balances, statements,
 * portfolios, verification of payee, instant payment status and payment dialog continuation.
 */
using System.Collections.Generic;
using FinTs.Core;
using FinTs.Protocol;

namespace FinTs.Client;

/// <summary>
/// Only the first six parameters are required; every later one defaults to null, false or zero, so
/// a probe that stops early leaves those slots unset. Generated record equality compares list
/// members with their own Equals, which for List&lt;T&gt; means reference equality.
/// </summary>
public sealed record FinTsKnownAccessProbeResult(
    FinTsInitializationEvaluationStatus InitializationStatus,
    FinTsDialogEndEvaluationStatus? DialogEndStatus,
    FinTsCapabilityProfile CapabilityProfile,
    FinTsBankAccessProfile BankAccessProfile,
    int TransportRequests,
    bool StrongCustomerAuthenticationRequired,
    FinTsTanContinuation? TanContinuation = null,
    bool StrongCustomerAuthenticationCompleted = false,
    FinTsBalanceEvaluationStatus? BalanceStatus = null,
    IReadOnlyList<FinTsBalanceResponse>? Balances = null,
    FinTsCamtStatementEvaluationStatus? StatementStatus = null,
    IReadOnlyList<FinTsCamtStatementSummary>? Statements = null,
    int StatementPages = 0,
    FinTsPortfolioEvaluationStatus? PortfolioStatus = null,
    IReadOnlyList<FinTsPortfolioSummary>? Portfolios = null,
    int PortfolioPages = 0,
    bool VopInitialRequestSent = false,
    bool VopStoppedBeforeAuthorization = false,
    FinTsVopBankResponseEvaluation? VopBankResponse = null,
    bool VopPollingPrepared = false,
    bool VopPollingRequestSent = false,
    FinTsVopBankResponseEvaluation? VopPollingResponse = null,
    FinTsVopReturnCodeEvaluation? VopContinuationPreview = null,
    FinTsVopPinTanFollowUpMessagePreparation? VopPinTanFollowUpPreview = null,
    FinTsVopDecoupledContinuation? VopDecoupledContinuation = null,
    FinTsVopDecoupledAuthorizationState? VopAuthorizationState = null,
    IReadOnlyList<FinTsReturnMessage>? VopAuthorizationReturnMessages = null,
    bool VopAuthorizationRequestSent = false,
    bool InstantPaymentStatusRequestSent = false,
    string? InstantPaymentOrderId = null,
    IReadOnlyList<FinTsReturnMessage>? InstantPaymentStatusReturnMessages = null,
    IReadOnlyList<string>? VopAuthorizationResponseSegments = null,
    IReadOnlyList<string>? InstantPaymentStatusResponseSegments = null,
    IReadOnlyList<FinTsReturnMessage>? InitializationReturnMessages = null,
    FinTsInstantPaymentVerificationContinuation? InstantPaymentVerificationContinuation = null,
    FinTsPaymentDialogContinuation? PaymentDialog = null);

/*
 * Pairs a payment order record with a flag saying whether registration created it.
 */
namespace Finance.Manager;

public sealed record PaymentOrderRegistrationResult(bool Created, PaymentOrderRecord Order);

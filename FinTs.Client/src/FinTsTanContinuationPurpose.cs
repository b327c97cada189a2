/*
 * Tags the operation a TAN continuation belongs to; Initialization is the zero value.
 */
namespace FinTs.Client;

internal enum FinTsTanContinuationPurpose
{
    Initialization = 0,
    Balance = 1,
    Statement = 2,
    Mt940Statement = 3,
    Portfolio = 4,
    VopPayment = 5,
    DialogEnd = 6
}

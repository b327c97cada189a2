/*
 * Holds a PIN entry result: the PIN characters plus the SaveSecurely choice.
 */
namespace Finance.Manager;

public sealed record PinEntryResult(char[] Pin, bool SaveSecurely);

namespace FinTs.Protocol;

/// <summary>
/// Step of a TAN process.
/// </summary>
public enum FinTsTanProcess
{
    /// <summary>
    /// Process step 1.
    /// </summary>
    Step1 = 1,

    /// <summary>
    /// Process step 2.
    /// </summary>
    Step2 = 2,

    /// <summary>
    /// Process step 3.
    /// </summary>
    Step3 = 3,

    /// <summary>
    /// Process step 4.
    /// </summary>
    Step4 = 4,

    /// <summary>
    /// Status query.
    /// </summary>
    Status = 5
}

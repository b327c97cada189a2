namespace FinTs.Protocol;

/// <summary>
/// Functional role of a segment in the FinTS dialog model.
/// </summary>
public enum SegmentRole
{
    /// <summary>
    /// Start or end message envelope.
    /// </summary>
    MessageEnvelope,

    /// <summary>
    /// Dialog synchronization, initialization, or termination segment.
    /// </summary>
    DialogAdministration,

    /// <summary>
    /// Institute-wide response segment.
    /// </summary>
    GlobalResponse,

    /// <summary>
    /// Response segment associated with a customer request.
    /// </summary>
    SegmentResponse,

    /// <summary>
    /// Bank parameter data segment.
    /// </summary>
    BankParameters,

    /// <summary>
    /// User parameter data segment.
    /// </summary>
    UserParameters,

    /// <summary>
    /// SCA or signature security segment.
    /// </summary>
    Security,

    /// <summary>
    /// Customer-system business request.
    /// </summary>
    BusinessRequest,

    /// <summary>
    /// Institute business response.
    /// </summary>
    BusinessResponse,

    /// <summary>
    /// New-style action parameter segment associated with a business request.
    /// </summary>
    BusinessParameters
}

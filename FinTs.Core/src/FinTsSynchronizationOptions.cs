using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Describes the administrative dialog-opening request.</summary>
public sealed record FinTsSynchronizationOptions
{
    /// <summary>Creates portable synchronization options.</summary>
    public FinTsSynchronizationOptions(
        FinTsBankIdentifier bankIdentifier,
        string customerId,
        string productId,
        string productVersion,
        int bankParameterVersion = 0,
        int userParameterVersion = 0,
        FinTsDialogLanguage language = FinTsDialogLanguage.Default,
        FinTsSystemIdStatus systemIdStatus = FinTsSystemIdStatus.Required)
    {
        // Placeholder segments are built only to run their constructor validation, so bad options
        // fail here instead of when encoding.
        ArgumentNullException.ThrowIfNull(bankIdentifier);
        // Segment number 1 and system identifier "0" are dummy values that satisfy validation;
        // encoding sets the real ones.
        new FinTsIdentification(1, bankIdentifier, customerId, "0", systemIdStatus);
        new FinTsProcessingPreparation(
            1,
            bankParameterVersion,
            userParameterVersion,
            language,
            productId,
            productVersion);
        BankIdentifier = bankIdentifier;
        CustomerId = customerId;
        ProductId = productId;
        ProductVersion = productVersion;
        BankParameterVersion = bankParameterVersion;
        UserParameterVersion = userParameterVersion;
        Language = language;
        SystemIdStatus = systemIdStatus;
    }
    /// <summary>Gets the account-holding bank identifier.</summary>
    public FinTsBankIdentifier BankIdentifier { get; }

    /// <summary>Gets the online banking customer identifier.</summary>
    public string CustomerId { get; }

    /// <summary>Gets the licensed product identifier.</summary>
    public string ProductId { get; }

    /// <summary>Gets the product version.</summary>
    public string ProductVersion { get; }

    /// <summary>Gets the last known bank parameter version.</summary>
    public int BankParameterVersion { get; }

    /// <summary>Gets the last known customer parameter version.</summary>
    public int UserParameterVersion { get; }

    /// <summary>Gets the dialog language.</summary>
    public FinTsDialogLanguage Language { get; }

    /// <summary>Gets the system identifier status.</summary>
    public FinTsSystemIdStatus SystemIdStatus { get; }
}

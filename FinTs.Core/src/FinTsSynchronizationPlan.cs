/*
 * Holds a prepared dialog's identifier, message number and options, and turns the options into
 * three consecutively numbered administrative segments. EncodeAdministrativeSegments builds
 * identification, processing preparation and a synchronization request in that order, each through
 * its own codec.
 */
using FinTs.Protocol;

namespace FinTs.Core;

/// <summary>Encodes administrative segments for a prepared synchronization dialog.</summary>
public sealed class FinTsSynchronizationPlan
{
    internal FinTsSynchronizationPlan(
        string dialogId,
        int messageNumber,
        FinTsSynchronizationOptions options)
    {
        DialogId = dialogId;
        MessageNumber = messageNumber;
        Options = options;
    }

    /// <summary>Gets the provisional dialog identifier.</summary>
    public string DialogId { get; }

    /// <summary>Gets the message number within the dialog.</summary>
    public int MessageNumber { get; }

    /// <summary>Gets the synchronization options.</summary>
    public FinTsSynchronizationOptions Options { get; }

    /// <summary>Encodes consecutive administrative segments starting at the supplied number.</summary>
    public IReadOnlyList<FinTsEncodedSegment> EncodeAdministrativeSegments(int firstSegmentNumber)
    {
        // The three segments take numbers firstSegmentNumber through firstSegmentNumber+2, so the
        // limit of 997 keeps the last number at most 999; for example, 5 yields 5, 6 and 7.
        ArgumentOutOfRangeException.ThrowIfLessThan(firstSegmentNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(firstSegmentNumber, 997);

        // The fixed "0" is the same value the options constructor passes when it builds these
        // segment objects to check its arguments.
        FinTsEncodedSegment identification = FinTsIdentificationCodec.Encode(new FinTsIdentification(
            firstSegmentNumber,
            Options.BankIdentifier,
            Options.CustomerId,
            "0",
            Options.SystemIdStatus));
        FinTsEncodedSegment preparation = FinTsProcessingPreparationCodec.Encode(new FinTsProcessingPreparation(
            firstSegmentNumber + 1,
            Options.BankParameterVersion,
            Options.UserParameterVersion,
            Options.Language,
            Options.ProductId,
            Options.ProductVersion));
        // This always requests a new system identifier, whatever Options.SystemIdStatus holds.
        FinTsEncodedSegment synchronization = FinTsSynchronizationRequestCodec.Encode(new FinTsSynchronizationRequest(
            firstSegmentNumber + 2,
            FinTsSynchronizationMode.NewSystemId));
        return [identification, preparation, synchronization];
    }
}

/*
 * Declares two immutable result records: one bundling what a completed bank setup gathered, and
 * one reporting the active path, directory version and whether the application supplied it.
 */
using System.Collections.Generic;
using System.Text.Json;
using FinTs.Core;

namespace Finance.Manager;

public sealed record CompletedBankSetup(
    FinDsBankRecord Bank,
    string? UserId,
    string CustomerId,
    TanMethodOption TanMethod,
    FinTsBankAccessProfile Profile,
    IReadOnlyList<SelectableBankAccount> Accounts);

public sealed record BundledFinDsInstallationResult(
    string ActivePath,
    string DirectoryVersion,
    bool InstalledFromApplication);

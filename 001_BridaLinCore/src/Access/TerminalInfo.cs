/*
 * Describes one terminal with its company and branch, machine identity, activation status, licence
 * and contact times, and policies.
 */
namespace BridaLin.Core.Access;

public sealed record TerminalInfo(
    string TerminalId,
    string CompanyId,
    string BranchId,
    int TerminalNumber,
    string TerminalName,
    string MachineName,
    string MachineUuid,
    ActivationStatus Status,
    long LicensedUntil,
    long LastContact,
    TerminalPolicies Policies
);

/*
 * Immutable records that carry an account's limits, an administration list of accounts with their
 * access, and an account's audit and payment history; being records, they compare by value.
 */
namespace SyreMex.App.Services;

/// <summary>
/// Every limit is a nullable int, so a count can be absent rather than zero.
/// </summary>
public sealed record AccountLimitsSnapshot(
    int? Groups,
    int? AssignmentsPerGroup,
    int? MediaPerAlert,
    int? PersonalAssets,
    int? RankingEntries,
    int? RecentEntries,
    int? GeneralAlertChannels,
    int? GameAlertChannels,
    IReadOnlyList<string> BlockedLayers);

public sealed record AccountAdministrationList(
    IReadOnlyList<AccountAdministrationListEntry> Accounts);

public sealed record AccountAdministrationListEntry(
    string Email,
    string DisplayName,
    AccountAccessSnapshot Access);

public sealed record AccountAdministrationHistory(
    IReadOnlyList<AccountAuditEntry> Audit,
    IReadOnlyList<AccountPaymentEntry> Payments);

/// <summary>
/// Plan, status and full-access date appear as before-and-after pairs around the action, each of
/// which may be null.
/// </summary>
public sealed record AccountAuditEntry(
    string Action,
    string? PreviousPlan,
    string? PreviousStatus,
    DateTimeOffset? PreviousFullAccessUntil,
    string? NewPlan,
    string? NewStatus,
    DateTimeOffset? NewFullAccessUntil,
    string? Note,
    DateTimeOffset CreatedAt);

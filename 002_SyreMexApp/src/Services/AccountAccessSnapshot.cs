/*
 * Defines immutable records whose JSON property names map an account access payload: role, plan,
 * grace window, revision, bound device, validation timing, pricing and limits. EvaluateAt
 * recomputes the time-dependent parts from the stored role, plan and full-access end date by
 * calling AccountEntitlementPolicy.Evaluate. It returns a modified copy and leaves the original
 * snapshot unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace SyreMex.App.Services;

public sealed record AccountAccessSnapshot(
    [property: JsonPropertyName("accountCode")] string AccountCode,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("effectivePlan")] string EffectivePlan,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("fullAccessUntil")] DateTimeOffset? FullAccessUntil,
    [property: JsonPropertyName("graceUntil")] DateTimeOffset? GraceUntil,
    [property: JsonPropertyName("inGrace")] bool InGrace,
    [property: JsonPropertyName("revision")] int Revision,
    [property: JsonPropertyName("device")] AccountDeviceSnapshot Device,
    [property: JsonPropertyName("validation")] AccountValidationSnapshot Validation,
    [property: JsonPropertyName("pricing")] AccountPricingSnapshot Pricing,
    [property: JsonPropertyName("limits")] AccountLimitsSnapshot Limits)
{
    /// <summary>
    /// Shared zero-limits instance for the limited tier: no groups and no assignments per group,
    /// no blocked layers, and the other quotas left null.
    /// </summary>
    private static readonly AccountLimitsSnapshot LimitedAccountLimits = new(
        Groups: 0,
        AssignmentsPerGroup: 0,
        MediaPerAlert: null,
        PersonalAssets: null,
        RankingEntries: null,
        RecentEntries: null,
        GeneralAlertChannels: null,
        GameAlertChannels: null,
        BlockedLayers: Array.Empty<string>());

    /// <summary>
    /// Exact, case-sensitive comparison, so any other role string, including null, yields false.
    /// </summary>
    public bool IsAdministrator => Role == "admin";
    /// <summary>
    /// Reads EffectivePlan as stored, so it reflects the current time only on a copy returned by
    /// EvaluateAt.
    /// </summary>
    public bool HasFullAccess => EffectivePlan == "full";

    public AccountAccessSnapshot EvaluateAt(DateTimeOffset now)
    {
        var evaluation = AccountEntitlementPolicy.Evaluate(Role, Plan, FullAccessUntil, now);
        // A limited result discards the stored limits in favour of the shared zero-quota instance,
        // and any other effective plan keeps Limits unchanged.
        var limits = evaluation.EffectivePlan == "limited"
            ? LimitedAccountLimits
            : Limits;
        // The with expression copies every other property, such as Device, Pricing and Revision,
        // as it is.
        return this with
        {
            EffectivePlan = evaluation.EffectivePlan,
            InGrace = evaluation.InGrace,
            GraceUntil = evaluation.GraceUntil,
            Limits = limits
        };
    }
}

public sealed record AccountDeviceSnapshot(
    [property: JsonPropertyName("bound")] bool Bound,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("boundAt")] DateTimeOffset? BoundAt,
    [property: JsonPropertyName("releaseAfter")] DateTimeOffset? ReleaseAfter);

public sealed record AccountValidationSnapshot(
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("refreshAfter")] DateTimeOffset RefreshAfter,
    [property: JsonPropertyName("offlineHours")] int OfflineHours);

/// <summary>
/// MonthlyUsdCents holds whole cents, so 999 means 9.99 US dollars.
/// </summary>
public sealed record AccountPricingSnapshot(
    [property: JsonPropertyName("monthlyUsdCents")] int MonthlyUsdCents,
    [property: JsonPropertyName("graceDays")] int GraceDays);

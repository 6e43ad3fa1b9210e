/*
 * Decides an account's effective plan: admins always get "full", and a "full" plan stays full
 * until three days after its access end date, with those last three days flagged as grace. Role
 * and plan match only the exact lowercase strings.
 */
namespace SyreMex.App.Services;

public static class AccountEntitlementPolicy
{
    public const int GraceDays = 3;

    public static AccountEntitlementEvaluation Evaluate(
        string? role,
        string? plan,
        DateTimeOffset? fullAccessUntil,
        DateTimeOffset now)
    {
        var isAdmin = string.Equals(role, "admin", StringComparison.Ordinal);
        var graceUntil = fullAccessUntil?.AddDays(GraceDays);
        var active = isAdmin || (
            string.Equals(plan, "full", StringComparison.Ordinal)
            && fullAccessUntil.HasValue
            && now <= graceUntil);
        // Grace needs now strictly after the end date. For example, an end date of the 10th at
        // noon and now on the 12th gives full, InGrace true and GraceUntil the 13th at noon.
        var inGrace = !isAdmin
                      && string.Equals(plan, "full", StringComparison.Ordinal)
                      && fullAccessUntil.HasValue
                      && now > fullAccessUntil
                      && now <= graceUntil;

        return new AccountEntitlementEvaluation(
            active ? "full" : "limited",
            inGrace,
            graceUntil);
    }
}

public sealed record AccountEntitlementEvaluation(
    string EffectivePlan,
    bool InGrace,
    DateTimeOffset? GraceUntil);

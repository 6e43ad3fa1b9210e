/*
 * Grants 25 sun to the board object supplied by the provider, using reflection, and counts the
 * grant as executed only when the balance rose by exactly 25. The provider is asked for a board on
 * each call. Resolve looks up the reflected members once per board type and reuses them while the
 * type stays the same. Every outcome goes through Complete, which logs it before returning.
 */
using System;
using System.Reflection;

namespace PvZFusionConnector.Runtime;

/// <summary>
/// Status text plus the state read before and after an attempt; most fields are optional, and
/// ActionKey defaults to the sun action.
/// </summary>
public sealed record ActionExecutionResult(
    string Status,
    bool Executed,
    int? BalanceBefore,
    int? BalanceAfter,
    string ActionKey = "pvz_add_sun_25",
    int? Column = null,
    int? Row = null,
    int? PlantCountBefore = null,
    int? PlantCountAfter = null,
    int ExternalCalls = 0,
    int? ZombieCountBefore = null,
    int? ZombieCountAfter = null,
    float? PositionX = null,
    bool? EntityActive = null,
    bool? IsMindControlled = null,
    UnityEngine.Transform TrackingTransform = null,
    int? MowersBefore = null,
    int? MowersAfter = null,
    int? AffectedCount = null,
    string Diagnostic = null);

public sealed class SunActionExecutor
{
    private readonly Func<object> _boardProvider;
    private readonly Action<ActionExecutionResult> _log;
    /// <summary>
    /// Set only after both members are found and checked, so a failed Resolve is retried on the
    /// next call.
    /// </summary>
    private Type _boardType;
    private PropertyInfo _sunBalance;
    private MethodInfo _getSun;

    public SunActionExecutor(Func<object> boardProvider, Action<ActionExecutionResult> log)
    {
        _boardProvider = boardProvider;
        _log = log;
    }

    public ActionExecutionResult ExecuteOnMainThread()
    {
        var board = _boardProvider();
        if (board is null)
            return Complete(new ActionExecutionResult("board_not_ready", false, null, null));

        // Failures before GetSun runs mean nothing on the board changed, so they report
        // delivery_rejected.
        try { Resolve(board.GetType()); }
        catch (Exception) { return Complete(new ActionExecutionResult("delivery_rejected", false, null, null)); }

        int balanceBefore;
        try { balanceBefore = (int)_sunBalance.GetValue(board); }
        catch (Exception) { return Complete(new ActionExecutionResult("delivery_rejected", false, null, null)); }

        // Once GetSun has been invoked the board may have changed, so a failure from here on is
        // action_unknown.
        try { _getSun.Invoke(board, new object[] { 25f, false }); }
        catch (Exception) { return Complete(new ActionExecutionResult("action_unknown", false, balanceBefore, null)); }

        try
        {
            var balanceAfter = (int)_sunBalance.GetValue(board);
            // Example: 100 before and 125 after is executed; 150 or 100 after is action_unknown,
            // with both balances kept.
            var exact = balanceAfter == balanceBefore + 25;
            return Complete(new ActionExecutionResult(exact ? "executed" : "action_unknown", exact, balanceBefore, balanceAfter));
        }
        catch (Exception) { return Complete(new ActionExecutionResult("action_unknown", false, balanceBefore, null)); }
    }

    private void Resolve(Type type)
    {
        if (_boardType == type) return;
        _boardType = null;
        _sunBalance = type.GetProperty("theSun", BindingFlags.Instance | BindingFlags.Public)
            ?? throw new MissingMemberException(type.FullName, "theSun");
        _getSun = type.GetMethod(
                       "GetSun",
                       BindingFlags.Instance | BindingFlags.Public,
                       null,
                       new[] { typeof(float), typeof(bool) },
                       null)
            ?? throw new MissingMethodException(type.FullName, "GetSun(float,bool)");
        // Ensures the int cast and the (float, bool) arguments used above match the real
        // signature.
        if (_sunBalance.PropertyType != typeof(int) || _getSun.ReturnType != typeof(void))
            throw new InvalidOperationException("Unexpected sun API signature.");
        _boardType = type;
    }

    private ActionExecutionResult Complete(ActionExecutionResult result)
    {
        // The logger may be null, in which case the result is only returned.
        _log?.Invoke(result);
        return result;
    }
}

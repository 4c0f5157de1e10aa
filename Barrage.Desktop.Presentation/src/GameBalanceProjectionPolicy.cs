namespace Barrage.Desktop.Presentation;

public static class GameBalanceProjectionPolicy
{
    /// <summary>Returns the balance after deducting a positive amount, saturating at long.MinValue.</summary>
    public static long ProjectDeduction(long currentBalance, long amount) =>
        amount <= 0 ? currentBalance : currentBalance >= long.MinValue + amount ? currentBalance - amount : long.MinValue;
    /// <summary>
    /// Remote balances are applied only when no local projections are unsettled, so a pending
    /// deduction is not overwritten.
    /// </summary>
    public static bool ShouldApplyRemoteBalance(int unsettledProjectionCount) => unsettledProjectionCount <= 0;
}

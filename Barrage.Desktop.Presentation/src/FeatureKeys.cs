/*
 * Holds four feature keys as compile-time string constants, so every caller compares identical
 * literals.
 */
namespace Barrage.Desktop.Presentation;

public static class FeatureKeys
{
    public const string TeamBroadcast = "team_broadcast"; public const string BarrageGame = "barrage_game"; public const string Recharge = "recharge"; public const string VirtualLive = "virtual_live";
}

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Who may receive what on the local game socket.
/// </summary>
public static class WebSocketDeliveryPolicy
{
    /// <summary>
    /// Every connection receives a broadcast except the excluded one; Guid.Empty excludes none.
    /// </summary>
    public static bool ShouldDeliver(Guid connectionId, Guid excludedConnectionId) =>
        excludedConnectionId == Guid.Empty || connectionId != excludedConnectionId;

    /// <summary>
    /// A game the catalog let this account launch counts as allowed access under its catalog
    /// status; a coming-soon entry or one without an id grants nothing.
    /// </summary>
    public static GameAccessDecision? FromLaunchCatalog(CloudGameCatalogItem? game) =>
        game is null || string.IsNullOrWhiteSpace(game.Id) || game.IsComingSoon
            ? null
            : new GameAccessDecision(game.Id, game.Status, true);

    /// <summary>
    /// A key is valid only when the backend allowed it; a failed lookup (null) is not.
    /// </summary>
    public static bool HasValidKey(GameAccessDecision? decision) => decision is { Allowed: true };

    /// <summary>
    /// An observer needs a valid key and must name the TikTok account this workspace is live on.
    /// </summary>
    public static bool CanObserve(GameAccessDecision? decision, string? requestedTiktokId, string? currentTiktokId) =>
        HasValidKey(decision)
        && !string.IsNullOrWhiteSpace(currentTiktokId)
        && string.Equals(requestedTiktokId?.Trim().TrimStart('@'), currentTiktokId.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase);
}

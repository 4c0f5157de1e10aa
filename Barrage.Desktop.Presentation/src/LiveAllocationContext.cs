/*
 * Builds sequenced reports of the desktop's current scene and game, with snake_case JSON names.
 * The tracker holds scene and game id under a lock. SetState checks a candidate before storing it,
 * and each NextReport call bumps the sequence and checks the finished record.
 */
using System;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.Presentation;

public sealed record LiveAllocationContext(
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
    [property: JsonPropertyName("desktop_session_id")] string DesktopSessionId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("scene")] string Scene,
    [property: JsonPropertyName("game_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? GameId)
{
    public void Validate()
    {
        // A "game" scene needs a non-empty hyphenated GUID game id. Any other scene must carry a
        // null id.
        if (ProtocolVersion != 1
            || Sequence <= 0
            || !Guid.TryParseExact(DesktopSessionId, "D", out var session)
            || session == Guid.Empty
            || Scene is not ("game" or "entertainment" or "unknown")
            || (Scene == "game" && (!Guid.TryParseExact(GameId, "D", out var game) || game == Guid.Empty))
            || (Scene != "game" && GameId is not null))
        {
            throw new ArgumentException("Invalid live allocation context.");
        }
    }
}

public sealed class LiveAllocationContextTracker
{
    private readonly string _desktopSessionId;
    private readonly object _gate;
    private long _sequence;
    private string _scene;
    private string? _gameId;

    public LiveAllocationContextTracker(string desktopSessionId)
    {
        _desktopSessionId = desktopSessionId;
        _gate = new();
        _scene = "unknown";
    }

    public void SetState(string scene, string? gameId = null)
    {
        // A throwaway record checks the scene and game pair first, so a rejected pair leaves the
        // stored state unchanged.
        new LiveAllocationContext(1, _desktopSessionId, 1, scene, gameId).Validate();
        lock (_gate)
        {
            _scene = scene;
            _gameId = gameId;
        }
    }

    public LiveAllocationContext NextReport()
    {
        lock (_gate)
        {
            // The pre-increment makes the first report's sequence 1. checked throws rather than
            // wrapping past long.MaxValue.
            var context = new LiveAllocationContext(1, _desktopSessionId, checked(++_sequence), _scene, _gameId);
            context.Validate();
            return context;
        }
    }
}

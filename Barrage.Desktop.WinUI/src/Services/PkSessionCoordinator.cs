using System.Text.Json;
using Barrage.Contracts;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// A PK round of the anchor's room: each gift recipient (the anchor, or a guest a gift was sent
/// to) is a team, scored by the diamonds sent to it. The first paid gift opens a round with
/// "pk.show" (the page attaches the installed "pk" plug-in and starts the overlay), every later
/// paid gift sends "pk.update" with the scores, and the round closes with "pk.end" naming the
/// leading team. A resent message counts once and a combo counts only its growth, the way billing
/// charges it.
/// Messages are { type, payload } JSON strings, raised from the caller's thread or, for "pk.end",
/// from the round timer.
/// </summary>
public sealed class PkSessionCoordinator : IDisposable
{
    public static readonly TimeSpan RoundLength = TimeSpan.FromMinutes(5);
    private readonly object _gate = new();
    private readonly HashSet<string> _seenMessages = new(StringComparer.Ordinal);
    private readonly Dictionary<(string User, string Gift, string Group), long> _comboCounts = [];
    private readonly Dictionary<string, PkTeam> _teams = new(StringComparer.Ordinal);
    private readonly Timer _roundTimer;
    private long _round;
    private DateTimeOffset _endsAt;
    private bool _disposed;

    public PkSessionCoordinator()
    {
        _roundTimer = new Timer(_ => EndRound(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public event EventHandler<string>? OverlayMessageRequested;

    public void ProcessGift(GiftEvent gift)
    {
        var now = DateTimeOffset.UtcNow;
        string message;
        lock (_gate)
        {
            if (_disposed) return;
            if (gift.RepeatEnd == 1 || gift.Price <= 0 || !_seenMessages.Add(gift.MessageId)) return;
            var count = gift.RepeatCount > 0 ? gift.RepeatCount : Math.Max(gift.Count, 1);
            var group = string.IsNullOrWhiteSpace(gift.GroupId) ? "0" : gift.GroupId;
            var quantity = count;
            if (group != "0" && gift.GiftType != "2")
            {
                var combo = (gift.UserId, gift.GiftId, group);
                _comboCounts.TryGetValue(combo, out var settled);
                quantity = count - settled;
                if (quantity <= 0) return;
                _comboCounts[combo] = count;
            }
            var type = "pk.update";
            if (_endsAt == default)
            {
                type = "pk.show";
                _round++;
                _teams.Clear();
                _endsAt = now + RoundLength;
                _roundTimer.Change(RoundLength, Timeout.InfiniteTimeSpan);
            }
            var id = gift.ToUser?.UserId is { Length: > 0 } userId ? userId : "anchor";
            _teams.TryGetValue(id, out var team);
            _teams[id] = new PkTeam(id, gift.ToUser?.Nickname ?? team?.Name ?? string.Empty,
                checked((team?.Score ?? 0) + quantity * gift.Price));
            message = Message(type, null);
        }
        OverlayMessageRequested?.Invoke(this, message);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _roundTimer.Dispose();
        }
    }

    private void EndRound()
    {
        string message;
        lock (_gate)
        {
            if (_disposed || _endsAt == default) return;
            var ranking = _teams.Values.OrderByDescending(team => team.Score).ToArray();
            // A tie for the lead has no winner.
            message = Message("pk.end",
                ranking.Length > 0 && (ranking.Length == 1 || ranking[0].Score > ranking[1].Score) ? ranking[0].Id : null);
            _endsAt = default;
            _seenMessages.Clear();
            _comboCounts.Clear();
        }
        OverlayMessageRequested?.Invoke(this, message);
    }

    private string Message(string type, string? winner) => JsonSerializer.Serialize(new
    {
        type,
        payload = new
        {
            round = _round,
            endsAt = _endsAt.ToUnixTimeMilliseconds(),
            teams = _teams.Values.OrderByDescending(team => team.Score)
                .Select(team => new { id = team.Id, name = team.Name, score = team.Score }),
            winner
        }
    });

    private sealed record PkTeam(string Id, string Name, long Score);
}

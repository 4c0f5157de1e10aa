/*
 * Turns incoming gift messages into billable events, dropping replays and charging only the growth
 * of each combo. Process delegates to ProcessCore and passes every outcome, with its reason code
 * and prior settled count, to diagnostics. ProcessCore sweeps stale entries, validates fields,
 * checks a map of message ids seen, then consults a combo map keyed by user, gift and group that
 * holds the count already charged. Reset clears both maps and the sweep schedule.
 */
using System.Security.Cryptography;
using System.Text;
using Barrage.Contracts;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// EmitType4 is true exactly when Event is non-null; a duplicate result carries only the earlier
/// ChargeEventId.
/// </summary>
public sealed record GiftFilterResult(FilteredGiftEvent? Event, string? ChargeEventId, bool EmitType4)
{
    public static GiftFilterResult Rejected { get; } = new(null, null, false);
}

public sealed record FilteredGiftEvent(
    GiftEvent Source,
    string GroupId,
    long Quantity,
    long Amount,
    DateTimeOffset ProcessedAt);

public sealed class GiftEventFilter
{
    private static readonly TimeSpan SeenLifetime = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan ActiveComboLifetime = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan EndedComboLifetime = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ExpirySweepInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Maps message id to its fingerprint and the charge id it produced, so a replay returns the
    /// same id.
    /// </summary>
    private readonly Dictionary<string, SeenMessage> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds per-combo settled counts; only groups other than "0" get entries.
    /// </summary>
    private readonly Dictionary<ComboKey, ComboState> _combos = [];
    /// <summary>
    /// The default value means no sweep has run yet, so the next call always sweeps.
    /// </summary>
    private DateTimeOffset _nextExpirySweepAt;

    public GiftFilterResult Process(GiftEvent gift, DateTimeOffset now)
    {
        var result = ProcessCore(gift, now, out var reason, out var previous);
        GiftFilterDiagnostics.Record(gift, now, result, reason, previous);
        return result;
    }

    private GiftFilterResult ProcessCore(
        GiftEvent gift,
        DateTimeOffset now,
        out string reason,
        out long? previous)
    {
        reason = "invalid-fields";
        previous = null;
        ExpireIfDue(now);
        if (string.IsNullOrWhiteSpace(gift.MessageId) ||
            string.IsNullOrWhiteSpace(gift.UserId) ||
            string.IsNullOrWhiteSpace(gift.GiftId) ||
            gift.Count < 0 || gift.ComboCount < 0 || gift.RepeatCount < 0 || gift.Price < 0)
        {
            return GiftFilterResult.Rejected;
        }

        // Uses the raw GroupId, not the "0"-normalised one, so replays must match field for field.
        var fingerprint = string.Join('|',
            gift.MessageId,
            gift.UserId,
            gift.GiftId,
            gift.GroupId,
            gift.RepeatCount,
            gift.RepeatEnd,
            gift.Count,
            gift.ComboCount,
            gift.GroupCount,
            Timestamp(gift));
        if (_seen.TryGetValue(gift.MessageId, out var seen))
        {
            reason = "message-id-conflict";
            // A reused id with different content is rejected and leaves the stored entry and its
            // timestamp unchanged.
            if (seen.Fingerprint != fingerprint)
            {
                return GiftFilterResult.Rejected;
            }
            reason = "duplicate-message";
            // Refreshing LastSeenAt keeps a repeatedly replayed id from expiring.
            _seen[gift.MessageId] = seen with { LastSeenAt = now };
            return new(null, seen.ChargeEventId, false);
        }

        var count = CurrentCount(gift);
        var groupId = string.IsNullOrWhiteSpace(gift.GroupId) ? "0" : gift.GroupId;
        var key = new ComboKey(gift.UserId, gift.GiftId, groupId);
        FilteredGiftEvent? accepted = null;
        // An end marker never produces a charge; it only flags the combo as ended, which shortens
        // its lifetime to one minute.
        if (gift.RepeatEnd == 1)
        {
            reason = "repeat-end";
            if (groupId != "0")
            {
                if (_combos.TryGetValue(key, out var state))
                {
                    previous = state.SettledCount;
                    _combos[key] = state with { IsEnded = true, LastUpdatedAt = now };
                }
                else
                {
                    // Seeds a zero count, so a later message for this combo is charged in full.
                    _combos.Add(key, new ComboState(0, true, now));
                }
            }
        }
        else if (gift.GiftType == "2")
        {
            reason = "non-cumulative-accepted";
            accepted = Create(gift, groupId, count, now);
        }
        else if (groupId == "0")
        {
            reason = "ungrouped-accepted";
            accepted = Create(gift, groupId, count, now);
        }
        else if (!_combos.TryGetValue(key, out var existing))
        {
            reason = "first-group-accepted";
            _combos.Add(key, new ComboState(count, false, now));
            accepted = Create(gift, groupId, count, now);
        }
        else if (count < existing.SettledCount)
        {
            previous = existing.SettledCount;
            reason = "decreased-count";
        }
        else
        {
            previous = existing.SettledCount;
            reason = count == existing.SettledCount ? "unchanged-count" : "increment-accepted";
            // Example: settled 3, new count 5 gives delta 2, and the combo is marked active again;
            // equal counts give delta 0 and no event.
            var delta = count - existing.SettledCount;
            _combos[key] = existing with { SettledCount = count, IsEnded = false, LastUpdatedAt = now };
            if (delta > 0)
            {
                accepted = Create(gift, groupId, delta, now);
            }
        }

        var chargeEventId = accepted is null
            ? null
            : CreateChargeEventId(gift.MessageId);
        // Add cannot collide because the id was absent above; rejected invalid messages never
        // reach this point.
        _seen.Add(gift.MessageId, new SeenMessage(fingerprint, now, chargeEventId));
        return new GiftFilterResult(accepted, chargeEventId, accepted is not null);
    }

    private static string CreateChargeEventId(string messageId)
    {
        // Hashing the message id makes the charge id repeatable for the same message.
        var scoped = SHA256.HashData(Encoding.UTF8.GetBytes(
            "ralnovik:charge-event:" + messageId));
        Span<byte> bytes = stackalloc byte[16];
        scoped.AsSpan(0, 16).CopyTo(bytes);
        // Sets the GUID version and variant bits so the hash bytes format as a well-formed GUID.
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes).ToString("N");
    }

    public void Reset()
    {
        _seen.Clear();
        _combos.Clear();
        _nextExpirySweepAt = default;
    }

    private void ExpireIfDue(DateTimeOffset now)
    {
        // Sweeps run at most once per five seconds of the supplied clock, not on every call.
        if (_nextExpirySweepAt != default && now < _nextExpirySweepAt)
        {
            return;
        }
        foreach (var id in _seen.Where(pair => now - pair.Value.LastSeenAt > SeenLifetime)
                 .Select(pair => pair.Key).ToArray())
        {
            _seen.Remove(id);
        }

        // Example: an ended combo idle for 90 seconds is removed, while an active one survives
        // until three minutes.
        foreach (var key in _combos.Where(pair => now - pair.Value.LastUpdatedAt >
                                                  (pair.Value.IsEnded ? EndedComboLifetime : ActiveComboLifetime))
                 .Select(pair => pair.Key).ToArray())
        {
            _combos.Remove(key);
        }
        _nextExpirySweepAt = now + ExpirySweepInterval;
    }

    private sealed record SeenMessage(string Fingerprint, DateTimeOffset LastSeenAt, string? ChargeEventId);
    private sealed record ComboKey(string UserId, string GiftId, string GroupId);
    private sealed record ComboState(long SettledCount, bool IsEnded, DateTimeOffset LastUpdatedAt);

    /// <summary>
    /// Picks the first positive of RepeatCount, Count and ComboCount; e.g. 0, 0, 4 gives 4, and all
    /// zero gives 1.
    /// </summary>
    private static long CurrentCount(GiftEvent gift) => gift.RepeatCount > 0
        ? gift.RepeatCount
        : gift.Count > 0 ? gift.Count : gift.ComboCount > 0 ? gift.ComboCount : 1;

    /// <summary>
    /// The checked multiply throws OverflowException instead of wrapping when quantity times price
    /// exceeds a long.
    /// </summary>
    private static FilteredGiftEvent Create(
        GiftEvent gift,
        string groupId,
        long quantity,
        DateTimeOffset now) => new(gift, groupId, quantity, checked(quantity * gift.Price), now);

    /// <summary>
    /// Prefers LegacyTimeSpan when present; otherwise uses OccurredAt in Unix seconds.
    /// </summary>
    private static long Timestamp(GiftEvent gift) => gift.LegacyTimeSpan ?? gift.OccurredAt.ToUnixTimeSeconds();
}

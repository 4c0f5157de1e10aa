using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Barrage.Capture;
using Barrage.Collector;
using Barrage.Contracts;
using Barrage.Protocol;
using Fleck;
using System.Security.Cryptography;
using System.Net.Http.Json;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Carries one broadcast's identifiers together with the token that cancels work for that
/// broadcast.
/// </summary>
public sealed record CompanionLiveEventContext(long LiveId, string TiktokId, string RoomId, CancellationToken Cancellation);

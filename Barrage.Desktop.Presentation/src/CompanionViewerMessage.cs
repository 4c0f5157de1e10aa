/*
 * One viewer event: broadcast id, event id, stream cursor and payload JSON.
 */
using System.Text.Json;

namespace Barrage.Desktop.Presentation;

public sealed record CompanionViewerMessage(
    long LiveId,
    string EventId,
    long Cursor,
    JsonElement Payload);

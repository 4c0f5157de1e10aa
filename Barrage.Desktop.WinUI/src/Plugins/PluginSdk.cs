/*
 * Immutable records carry plugin requests and the host locale; each request names its plugin and
 * instance and keeps its payload as an unparsed JsonElement.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Barrage.Desktop.WinUI.Plugins;

/// <summary>
/// These attributes fix the JSON keys, so System.Text.Json writes "languageTag" and "direction"
/// rather than the property names.
/// </summary>
internal sealed record PluginHostLocale(
    [property: JsonPropertyName("languageTag")] string LanguageTag,
    [property: JsonPropertyName("direction")] string Direction);

internal sealed record PluginOverlayRequest(
    string PluginId,
    string InstanceId,
    string Action,
    JsonElement Payload);

internal sealed record PluginLiveSubscriptionRequest(
    string PluginId,
    string InstanceId,
    string Stream,
    bool Subscribe,
    JsonElement Payload);

internal sealed record PluginBusRequest(
    string PluginId,
    string InstanceId,
    string Action,
    JsonElement Payload);

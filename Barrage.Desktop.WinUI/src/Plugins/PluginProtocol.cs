/*
 * Defines the JSON envelope for messages between the host and a plugin instance, and the checks
 * applied to it in both directions. Serialize validates the ids and type, then writes version 1
 * with the given payload. Parse deserializes with exact-case property names and then runs
 * Validate, so a caller gets either a checked envelope or an InvalidDataException or
 * UnauthorizedAccessException. PluginRuntimeRequestResult is the accept-or-reject answer returned
 * by the runtime routers.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Barrage.Desktop.WinUI.Plugins;

internal sealed record PluginProtocolEnvelope(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("pluginId")] string PluginId,
    [property: JsonPropertyName("instanceId")] string InstanceId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("payload")] JsonElement Payload);

internal static partial class PluginProtocol
{
    public const int CurrentVersion = 1;
    /// <summary>
    /// Matching is case-sensitive, so a field written as "PluginId" does not bind to pluginId. The
    /// property stays at its default (null or 0), and Validate rejects the envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    public static PluginProtocolEnvelope Parse(
        string json,
        string expectedPluginId,
        string? expectedInstanceId = null)
    {
        PluginProtocolEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<PluginProtocolEnvelope>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Plugin protocol envelope is invalid.", exception);
        }

        if (envelope is null)
            throw new InvalidDataException("Plugin protocol envelope is invalid.");
        Validate(envelope, expectedPluginId, expectedInstanceId);
        return envelope;
    }

    public static string Serialize(
        string pluginId,
        string instanceId,
        string type,
        object? payload)
    {
        ValidateSafeId(pluginId, "Plugin id");
        ValidateSafeId(instanceId, "Plugin instance id");
        ValidateType(type);
        return JsonSerializer.Serialize(
            new { protocolVersion = CurrentVersion, pluginId, instanceId, type, payload },
            JsonOptions);
    }

    public static void Validate(
        PluginProtocolEnvelope envelope,
        string expectedPluginId,
        string? expectedInstanceId = null)
    {
        ValidateSafeId(expectedPluginId, "Plugin id");
        // A wrong version or plugin id, including a null PluginId from a missing field, counts as
        // invalid data. Only a wrong instance, checked below, is treated as an access violation.
        if (envelope.ProtocolVersion != CurrentVersion
            || !string.Equals(envelope.PluginId, expectedPluginId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Plugin protocol envelope is invalid.");
        }
        // A null expectedInstanceId skips this check, so messages for any instance of the plugin
        // are accepted.
        if (expectedInstanceId is not null
            && !string.Equals(envelope.InstanceId, expectedInstanceId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Plugin message belongs to another instance.");
        }
        ValidateSafeId(envelope.PluginId, "Plugin id");
        ValidateSafeId(envelope.InstanceId, "Plugin instance id");
        ValidateType(envelope.Type);
        // A missing payload field leaves the JsonElement at its default kind, Undefined. An
        // explicit JSON null has kind Null and passes.
        if (envelope.Payload.ValueKind == JsonValueKind.Undefined)
            throw new InvalidDataException("Plugin protocol payload is required.");
    }

    internal static string ValidateSafeId(string? value, string label)
    {
        // Ids are 1 to 64 characters, start with an ASCII letter or digit, and otherwise allow
        // only letters, digits and hyphens. For example "timer-2" passes, while "-timer" and "a_b"
        // fail.
        if (string.IsNullOrEmpty(value) || !SafeIdRegex().IsMatch(value))
            throw new InvalidDataException(label + " is invalid.");
        return value;
    }

    private static void ValidateType(string? type)
    {
        // Types are dot-separated lowercase segments, each starting with a letter, at most 128
        // characters in all. "overlay.show" passes; "Overlay.show", "overlay..show" and
        // "overlay-show" fail.
        if (string.IsNullOrWhiteSpace(type) || type.Length > 128
            || !TypeRegex().IsMatch(type))
        {
            throw new InvalidDataException("Plugin message type is invalid.");
        }
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9-]{0,63}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeIdRegex();

    [GeneratedRegex("^[a-z][a-z0-9]*(?:[.][a-z][a-z0-9]*)*\\z", RegexOptions.CultureInvariant)]
    private static partial Regex TypeRegex();
}

internal sealed record PluginRuntimeRequestResult(bool Accepted, string? Error = null)
{
    public static PluginRuntimeRequestResult Ok() => new(true);

    public static PluginRuntimeRequestResult Reject(string error) => new(false, error);
}

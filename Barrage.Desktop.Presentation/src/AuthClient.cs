/*
 * Defines the JSON-mapped records exchanged with the authentication service, two exception types
 * that separate server-reported errors from protocol failures, and a custom connection handler for
 * its HTTP client. The handler resolves the host itself and hands every address to ConnectAsync.
 * ConnectAsync tries the addresses in turn, gives each attempt its own two-second limit, and
 * returns the first connected stream. Plain records for a session and a username/password pair
 * close the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Barrage.Contracts;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// JsonPropertyName maps each snake_case JSON field onto a PascalCase property, both when reading
/// and when writing.
/// </summary>
public sealed record TikTokBindingChangeRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("requested_tiktok_id")] string RequestedTikTokId,
    [property: JsonPropertyName("status")] string Status);
public sealed record GameTestAccessDecision(
    [property: JsonPropertyName("game_id")] string GameId,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("allowed")] bool Allowed);

public sealed record CurrentUser(
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("account")] string Account,
    [property: JsonPropertyName("billing_username")] string BillingUsername,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("avatar_url")] string AvatarUrl);

public sealed class AuthApiException : Exception
{
    /// <summary>
    /// Keeps the HTTP status together with a numeric code and a string error code, and passes the
    /// message to the base exception.
    /// </summary>
    public AuthApiException(HttpStatusCode httpStatus, int code, string errorCode, string message) : base(message)
    { HttpStatus = httpStatus; Code = code; ErrorCode = errorCode; }
    public HttpStatusCode HttpStatus { get; }
    public int Code { get; }
    public string ErrorCode { get; }
}

public sealed class AuthProtocolException : Exception
{
    public AuthProtocolException(string message, Exception? inner = null) : base(message, inner) { }
}

internal static class AuthConnection
{
    /// <summary>
    /// The ConnectCallback replaces the handler's default connect step, so DNS is resolved again
    /// for each new connection.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        ConnectCallback = async (context, token) =>
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, token).ConfigureAwait(false);
            return await ConnectAsync(addresses, context.DnsEndPoint.Port, OpenSocketAsync, TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
        }
    };

    // Attempts alternate between the address families, each one bounded by its
    // own timeout; the caller's token cancels the whole sequence.
    internal static async ValueTask<Stream> ConnectAsync(IPAddress[] addresses,
        int port, Func<IPAddress, int, CancellationToken, ValueTask<Stream>> connect,
        TimeSpan attemptTimeout, CancellationToken token)
    {
        // The first queue holds addresses that share the family of the first resolved address. An
        // empty array falls back to InterNetwork, but then both queues are empty and the loop
        // never runs.
        var first = new Queue<IPAddress>(addresses.Where(a => a.AddressFamily == (addresses.FirstOrDefault()?.AddressFamily
            ?? AddressFamily.InterNetwork)));
        var second = new Queue<IPAddress>(addresses.Where(a => a.AddressFamily != (addresses.FirstOrDefault()?.AddressFamily
            ?? AddressFamily.InterNetwork)));
        Exception? recoverable = null;
        while (first.Count + second.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            // Swapping the queues after each dequeue interleaves the two families. For example,
            // [v6a, v6b, v4a] is tried as v6a, v4a, v6b. Once one queue is empty, the other is
            // drained.
            IPAddress address = (first.Count > 0 ? first : second).Dequeue();
            (first, second) = (second, first);
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
            attempt.CancelAfter(attemptTimeout);
            // The filter treats only the per-attempt timeout as recoverable, so cancellation by
            // the caller propagates. Exceptions other than socket errors also end the loop
            // immediately.
            try { return await connect(address, port, attempt.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { recoverable = new TimeoutException("Authentication connection attempt timed out."); }
            catch (SocketException ex) { recoverable = ex; }
        }
        // Makes cancellation by the caller surface as cancellation rather than as a connection
        // failure.
        token.ThrowIfCancellationRequested();
        // Only the last recoverable failure becomes the inner exception. It is null when there
        // were no addresses.
        throw new HttpRequestException("Unable to connect to authentication endpoint.", recoverable);
    }

    private static async ValueTask<Stream> OpenSocketAsync(IPAddress address, int port, CancellationToken token)
    {
        // NoDelay disables Nagle batching of small writes.
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, port), token).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes it. If the connect fails,
            // the socket is disposed here before the exception is rethrown.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }
}

public sealed record StoredAuthSession(string AccessToken, string Username, DateTimeOffset ExpiresAt,
    string? TiktokId = null, string? Account = null, string? Subject = null, string? BillingUsername = null);

public sealed record StoredLoginCredentials(string Username, string Password);

/*
 * Reads the signed-in user's coin balance from a wallet HTTP API using a bearer token. The JSON
 * envelope holds code, msg and data. Service-reported errors become CoinApiException, and
 * malformed bodies become CoinProtocolException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// Raised when the envelope is well formed but the HTTP status is not a success or the code is not
/// "OK". It carries both values.
/// </summary>
public sealed class CoinApiException : Exception
{
    public CoinApiException(HttpStatusCode httpStatus, string code, string message) : base(message)
    {
        HttpStatus = httpStatus;
        Code = code;
    }
    public HttpStatusCode HttpStatus { get; }
    public string Code { get; }
}

public sealed class CoinProtocolException : Exception
{
    public CoinProtocolException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class CoinApiClient : IDisposable
{
    public const string DefaultBaseUrl = "https://api.coinwallet.example";
    public const string BalancePath = "/v1/coins/me/balance";

    private readonly HttpClient _http;

    public CoinApiClient(HttpMessageHandler? handler = null, string? baseUrl = null)
    {
        // The client owns its HttpClient, which Dispose releases along with any handler passed in.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(baseUrl ?? DefaultBaseUrl);
        _http.Timeout = AuthServiceOptions.Timeout;
    }

    public async Task<long> GetBalanceAsync(string accessToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ArgumentException("Access token is required.", nameof(accessToken));
        // The relative path is resolved against BaseAddress, for example DefaultBaseUrl plus
        // BalancePath.
        using var request = new HttpRequestMessage(HttpMethod.Get, BalancePath);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadBalanceAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<long> ReadBalanceAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        JsonDocument document;
        try
        {
            // The body is parsed before the status is checked. An error response without valid
            // JSON therefore surfaces as CoinProtocolException, not CoinApiException.
            await using var content = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            document = await JsonDocument.ParseAsync(content, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new CoinProtocolException("扣币服务返回了无法识别的数据。", exception);
        }
        using (document)
        {
            var root = document.RootElement;
            // A string code and msg are required even on success. A missing or non-string field
            // fails as a protocol error.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("code", out var codeElement) || codeElement.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("msg", out var messageElement) || messageElement.ValueKind != JsonValueKind.String)
                throw new CoinProtocolException("扣币服务响应信封格式无效。");
            var message = messageElement.GetString()!;
            var code = codeElement.GetString() ?? string.Empty;
            // Both conditions must hold for success. A 500 with code "OK", or a 200 with any other
            // code, throws CoinApiException.
            if (!response.IsSuccessStatusCode || !string.Equals(code, "OK", StringComparison.Ordinal))
                throw new CoinApiException(response.StatusCode, code, message);
            // The balance must be an integral JSON number within Int64 range. For example, 12.5 or
            // 1e20 fails TryGetInt64 and is rejected.
            if (!root.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Object ||
                !dataElement.TryGetProperty("balance", out var balanceElement) ||
                balanceElement.ValueKind != JsonValueKind.Number || !balanceElement.TryGetInt64(out var balance))
                throw new CoinProtocolException("游戏钱包响应缺少有效的 long balance。");
            return balance;
        }
    }

    public void Dispose() => _http.Dispose();
}

using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Barrage.Desktop.Presentation;

namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// Sends one queued coin deduction to the wallet service and maps its answer onto the outbox's
/// outcomes. The wallet answers with the same { code, msg, data } envelope as the balance call;
/// an acknowledged deduction may carry data.old_coin and data.new_coin.
/// </summary>
public sealed class GiftEventUploader : IGiftEventTransport, IDisposable
{
    public const string DeductionPath = "/v1/coins/me/deductions";

    private readonly HttpClient _http;

    public GiftEventUploader(HttpMessageHandler? handler = null, string? baseUrl = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(baseUrl ?? CoinApiClient.DefaultBaseUrl);
        _http.Timeout = AuthServiceOptions.Timeout;
    }

    /// <summary>
    /// 2xx with code "OK" is Acknowledged; 401, 402 and 403 park the charge as Blocked (the account
    /// may recover); any other 4xx is Rejected for good; 408, 429, 5xx, a network failure, a timeout
    /// or an unreadable answer is Retry.
    /// </summary>
    public async Task<GiftUploadResult> UploadAsync(string requestJson, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
        try
        {
            response = await _http.PostAsync(DeductionPath, content, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            return new(GiftUploadOutcome.Retry, "network: " + exception.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(GiftUploadOutcome.Retry, "timeout");
        }

        using (response)
        {
            string? code = null, message = null;
            long? oldCoin = null, newCoin = null;
            try
            {
                using var document = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                    message = root.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                    if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
                    {
                        oldCoin = Coin(data, "old_coin");
                        newCoin = Coin(data, "new_coin");
                    }
                }
            }
            catch (JsonException)
            {
            }

            var status = (int)response.StatusCode;
            var detail = $"http={status} code={code ?? "-"} msg={message ?? "-"}";
            if (response.IsSuccessStatusCode)
                return string.Equals(code, "OK", StringComparison.Ordinal)
                    ? new(GiftUploadOutcome.Acknowledged, null, oldCoin, newCoin)
                    : new(GiftUploadOutcome.Retry, detail);
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden
                    => new(GiftUploadOutcome.Blocked, detail),
                HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => new(GiftUploadOutcome.Retry, detail),
                _ when status is >= 400 and < 500 => new(GiftUploadOutcome.Rejected, detail),
                _ => new(GiftUploadOutcome.Retry, detail)
            };
        }

        static long? Coin(JsonElement data, string name) =>
            data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var coin) ? coin : null;
    }

    public void Dispose() => _http.Dispose();
}

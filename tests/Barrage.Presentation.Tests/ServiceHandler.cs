using System.Net;
using System.Text;

namespace Barrage.Presentation.Tests;

/// <summary>
/// Test HttpMessageHandler: records every request with its body and answers through the given
/// function, so the service clients run without any network.
/// </summary>
internal sealed class ServiceHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    private readonly List<(HttpRequestMessage Request, string Body)> _requests = new();

    public (HttpRequestMessage Request, string Body)[] Requests { get { lock (_requests) return _requests.ToArray(); } }

    public string[] Lines => Requests.Select(r => $"{r.Request.Method} {r.Request.RequestUri!.PathAndQuery}").ToArray();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (_requests) _requests.Add((request, body));
        return answer(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>Polls until the condition holds; background jobs are bounded to ten seconds.</summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}

using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Barrage.Desktop.WinUI.Pages;

/// <summary>
/// Loads the avatar and gift images of the live feed rows and caches them by URL, so a viewer who
/// chats many times is downloaded once. The image field is what <see cref="LiveFeedPayload"/>
/// carries: a URL, or the raw JSON of an object ("url", "uri", "url_list") or of an array of
/// either. Called off the UI thread; the image itself is made on the given dispatcher.
/// </summary>
internal static class AvatarImageLoader
{
    private const int CacheCapacity = 512;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly ConcurrentDictionary<string, Task<BitmapImage?>> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Null for a field with no http(s) URL and for an image that cannot be downloaded or decoded.
    /// </summary>
    public static Task<BitmapImage?> LoadAsync(string field, DispatcherQueue dispatcher)
    {
        if (ResolveUri(field) is not { } uri)
        {
            return Task.FromResult<BitmapImage?>(null);
        }

        // A full cache is emptied rather than trimmed; rows keep the images they already show.
        if (Cache.Count >= CacheCapacity)
        {
            Cache.Clear();
        }

        return Cache.GetOrAdd(uri.AbsoluteUri, _ => LoadUncachedAsync(uri, dispatcher));
    }

    private static Uri? ResolveUri(string field)
    {
        var text = field.Trim();
        if (!text.StartsWith('{') && !text.StartsWith('['))
        {
            return Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            return ResolveUri(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Uri? ResolveUri(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return ResolveUri(element.GetString() ?? string.Empty);
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    if (ResolveUri(item) is { } found) return found;
                }
                return null;
            case JsonValueKind.Object:
                foreach (var name in new[] { "url", "uri", "url_list", "urlList" })
                {
                    if (element.TryGetProperty(name, out var value) && ResolveUri(value) is { } found) return found;
                }
                return null;
            default:
                return null;
        }
    }

    private static async Task<BitmapImage?> LoadUncachedAsync(Uri uri, DispatcherQueue dispatcher)
    {
        BitmapImage? image = null;
        try
        {
            var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
            var decoded = new TaskCompletionSource<BitmapImage?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A BitmapImage belongs to the UI thread, so it is made and decoded there.
            if (!dispatcher.TryEnqueue(async () =>
                {
                    try
                    {
                        var bitmap = new BitmapImage();
                        using var stream = new MemoryStream(bytes);
                        await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
                        decoded.TrySetResult(bitmap);
                    }
                    catch (Exception exception)
                    {
                        decoded.TrySetException(exception);
                    }
                }))
            {
                decoded.TrySetResult(null);
            }
            image = await decoded.Task.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            RalnoVikLog.Write("avatar", $"image unavailable: {exception.GetType().Name}");
        }

        // A failed load is not kept, so a later row may try the same image again.
        if (image is null)
        {
            Cache.TryRemove(uri.AbsoluteUri, out _);
        }
        return image;
    }
}

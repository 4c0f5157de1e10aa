namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// Keeps a local copy of each gift icon seen in the feed, so gifts the bundled Assets/Gifts
/// manifest does not hold still show an icon. A gift's icon is fetched once through the loader
/// (in the background, off the caller's thread) and stored under the cache folder as
/// "{platform}-{giftId}{extension}"; an icon already stored or being fetched is left alone.
/// </summary>
public sealed class GiftImageCacheSync : IDisposable
{
    private readonly string _cachePath;
    private readonly Func<string, string?, CancellationToken, Task<byte[]?>> _load;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();

    public GiftImageCacheSync(string cachePath, Func<string, string?, CancellationToken, Task<byte[]?>> load)
    {
        _cachePath = cachePath;
        _load = load;
    }

    private string GetPath(string platform, string giftId, string imageUrl) =>
        Path.Combine(_cachePath, $"{platform.ToLowerInvariant()}-{giftId}{Extension(imageUrl)}");

    public void Observe(string platform, string giftId, string imageUrl, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(platform) || !platform.All(char.IsAsciiLetterOrDigit) ||
            string.IsNullOrWhiteSpace(giftId) || !giftId.All(char.IsAsciiDigit) ||
            !Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return;
        var path = GetPath(platform, giftId, imageUrl);
        lock (_seen)
        {
            if (_stop.IsCancellationRequested || !_seen.Add(path) || File.Exists(path)) return;
        }
        _ = Task.Run(() => StoreAsync(imageUrl, accessToken, path, _stop.Token));
    }

    public void Dispose()
    {
        lock (_seen) _stop.Cancel();
    }

    private async Task StoreAsync(string url, string? accessToken, string path, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await _load(url, accessToken, cancellationToken).ConfigureAwait(false);
            if (bytes is not { Length: > 0 }) throw new InvalidDataException("empty icon");
            Directory.CreateDirectory(_cachePath);
            // Written aside and moved in, so a reader never sees half an icon.
            var partial = path + ".part";
            await File.WriteAllBytesAsync(partial, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(partial, path, true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A failed fetch may be tried again by a later sighting of the gift.
            lock (_seen) _seen.Remove(path);
            Barrage.Desktop.Presentation.RalnoVikLog.Write("gift-image-cache", "icon fetch failed: " + exception.GetType().Name);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static string Extension(string url)
    {
        var extension = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()
            : string.Empty;
        return extension is ".png" or ".webp" or ".jpg" or ".jpeg" ? extension : ".png";
    }
}

/*
 * Downloads a large HTTP resource as four byte ranges in parallel into resumable part files, then
 * joins them into one destination file. IsSupported decides from an initial 200 response whether
 * the server permits this. DownloadAsync keeps the parts in a per-URL directory guarded by an
 * exclusively held lock file, and discards them when the length or ETag changes. If the server
 * rejects a range, it deletes the parts and returns false. It returns true after assembly, and any
 * other failure throws.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;

namespace Barrage.Desktop.Presentation;

internal static class ParallelGamePackageDownload
{
    const int Connections = 4;
    const int BufferSize = 128 * 1024;

    /// <summary>
    /// Marks a server reply that rules out ranged download; DownloadAsync turns it into a false
    /// result rather than an exception.
    /// </summary>
    sealed class RangeRejectedException : IOException
    {
    }

    public static bool IsSupported(HttpResponseMessage response)
    {
        // A strong, non-wildcard ETag is required because every range request is sent with
        // If-Match on it.
        return response.StatusCode == HttpStatusCode.OK &&
               response.Content.Headers.ContentLength is >= 8L * 1024 * 1024 &&
               response.Headers.AcceptRanges.Contains("bytes") &&
               response.Headers.ETag is { IsWeak: false, Tag: not "*" } &&
               response.Content.Headers.ContentEncoding.Count == 0;
    }

    public static async Task<bool> DownloadAsync(
        HttpClient http,
        Uri url,
        long length,
        EntityTagHeaderValue etag,
        string root,
        string destination,
        TimeSpan idleTimeout,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // Hashing the absolute URI gives a stable directory name, so a later call for the same URL
        // resumes its parts.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.AbsoluteUri)));
        var directory = Path.Combine(root, "resume", identity);
        Directory.CreateDirectory(directory);
        // FileShare.None makes a concurrent call for the same URL fail here; the lock is released
        // when the method exits.
        using var lease = new FileStream(Path.Combine(directory, "download.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var parts = Enumerable.Range(0, Connections)
            .Select(i => Path.Combine(directory, i + ".part"))
            .ToArray();
        var statePath = Path.Combine(directory, "identity");
        var stateIdentity = $"{length}\n{etag}";
        // A missing or different length/ETag record means the stored parts belong to other
        // content, so they are wiped.
        if (!File.Exists(statePath) || await File.ReadAllTextAsync(statePath, cancellationToken).ConfigureAwait(false) != stateIdentity)
        {
            foreach (var part in parts)
            {
                File.Delete(part);
            }
            await File.WriteAllTextAsync(statePath, stateIdentity, cancellationToken).ConfigureAwait(false);
        }
        // Calculate expected sizes for each segment
        var sizes = Enumerable.Range(0, Connections)
            .Select(i => Bound(i + 1) - Bound(i))
            .ToArray();
        var received = new long[Connections];
        for (var part = 0; part < Connections; part++)
        {
            // A part longer than its segment cannot be trusted and is deleted; a shorter one is
            // kept and resumed.
            if (File.Exists(parts[part]) && new FileInfo(parts[part]).Length > sizes[part])
            {
                File.Delete(parts[part]);
            }

            received[part] = File.Exists(parts[part]) ? new FileInfo(parts[part]).Length : 0;
        }

        var progressLock = new object();
        // Segment tasks report concurrently, so the lock keeps received consistent; progress stays
        // below 100 until assembly finishes.
        void Report(int index, long count)
        {
            lock (progressLock)
            {
                received[index] = count;
                progress.Report(Math.Min(99.9, received.Sum() * 100.0 / length));
            }
        }

        // The last segment takes the remainder: for length 10,000,003, the bounds are 0,
        // 2,500,000, 5,000,000, 7,500,000 and 10,000,003, so part 3 holds 2,500,003 bytes.
        long Bound(int index) => index == Connections ? length : length / Connections * index;

        // Publishes resumed progress before any network traffic.
        Report(0, received[0]);
        // Cancelling stop aborts every sibling segment when one fails.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var tasks = Enumerable.Range(0, Connections).Select(async index =>
        {
            try
            {
                await using var output = new FileStream(parts[index], FileMode.OpenOrCreate,
                    FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                var existing = output.Length;
                if (existing == sizes[index])
                {
                    return;
                }

                output.Position = existing;
                // For index 1 with 1,000 bytes on disk and the length above, the request asks for
                // bytes 2,501,000 through 4,999,999.
                var start = Bound(index) + existing;
                var end = Bound(index + 1) - 1;
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Range = new RangeHeaderValue(start, end);
                request.Headers.IfMatch.Add(etag);
                // An identity encoding keeps the returned bytes equal to the raw resource offsets.
                request.Headers.AcceptEncoding.ParseAdd("identity");
                // This first arm covers the wait for response headers.
                idle.CancelAfter(idleTimeout);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token)
                    .ConfigureAwait(false);
                var returnedRange = response.Content.Headers.ContentRange;
                // A 200 means the Range header was ignored, 412 means the ETag no longer matches,
                // and 416 means the range is invalid; each rules out resuming.
                if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.PreconditionFailed or
                    HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    throw new RangeRejectedException();
                }

                response.EnsureSuccessStatusCode();
                // The reply must match the requested range, total length and ETag exactly;
                // Content-Length is checked only when present.
                if (response.StatusCode != HttpStatusCode.PartialContent ||
                    returnedRange?.Unit != "bytes" ||
                    returnedRange.From != start ||
                    returnedRange.To != end ||
                    returnedRange.Length != length ||
                    !etag.Equals(response.Headers.ETag) ||
                    response.Content.Headers.ContentEncoding.Count != 0 ||
                    response.Content.Headers.ContentLength is long contentLength && contentLength != end - start + 1)
                {
                    throw new RangeRejectedException();
                }

                await using var input = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
                var buffer = new byte[BufferSize];
                var total = existing;
                while (true)
                {
                    // Re-arming before each read makes the idle timeout bound each wait for data,
                    // not the whole segment.
                    idle.CancelAfter(idleTimeout);
                    var read = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                    // Stop the idle timer as soon as data arrives; do not let local disk I/O falsely cancel
                    idle.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
                    if (read == 0)
                    {
                        break;
                    }

                    // Receiving more bytes than the segment has left counts as a rejection, not a
                    // local error.
                    if (read > sizes[index] - total)
                    {
                        throw new RangeRejectedException();
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), stop.Token).ConfigureAwait(false);
                    total += read;
                    Report(index, total);
                }

                // A stream that ends early throws an IOException but keeps the part files, so a
                // later call resumes them.
                if (total != sizes[index])
                {
                    throw new IOException("Incomplete game package segment.");
                }

                await output.FlushAsync(stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException exception) when (!stop.IsCancellationRequested)
            {
                // Cancellation while stop is still clear can only come from the idle timer, so it
                // becomes a stall error and stops the siblings.
                stop.Cancel();
                throw new IOException("Game package segment stalled.", exception);
            }
            catch
            {
                // Any other failure cancels the siblings and propagates unchanged.
                stop.Cancel();
                throw;
            }
        }).ToArray();
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // Caller cancellation takes precedence over segment errors.
            cancellationToken.ThrowIfCancellationRequested();
            var exceptions = tasks.Where(t => t.Exception is not null).SelectMany(t => t.Exception!.Flatten().InnerExceptions).ToArray();
            // A single rejection deletes all parts, so no mixed content survives.
            if (exceptions.Any(e => e is RangeRejectedException))
            {
                foreach (var part in parts)
                {
                    File.Delete(part);
                }
                return false;
            }
            // Rethrows the first real error with its original stack, or a generic IOException if
            // only cancellations occurred.
            ExceptionDispatchInfo.Capture(exceptions.FirstOrDefault(e => e is not OperationCanceledException) ?? new IOException("Segment download failed.")).Throw();
            throw;
        }
        // CreateNew throws if the destination already exists.
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            foreach (var part in parts)
            {
                await using (var input = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read,
                    BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    await input.CopyToAsync(output, BufferSize, cancellationToken).ConfigureAwait(false);
                }
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Each part is deleted once copied, so a failure midway leaves only the parts not
                // yet joined.
                File.Delete(part);
            }

            if (output.Length != length)
            {
                throw new IOException("Assembled game package length mismatch.");
            }
        }

        // Removing the identity record leaves no resume state for this URL.
        File.Delete(statePath);
        progress.Report(100);
        return true;
    }
}

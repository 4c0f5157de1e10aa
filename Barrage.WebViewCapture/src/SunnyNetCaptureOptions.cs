/*
 * Validates and normalises the process names given to the transport: the list must be non-null and
 * non-empty with no blank entries, and names are trimmed and de-duplicated ignoring case.
 */
using System.Linq;

namespace Barrage.WebViewCapture;

public sealed class SunnyNetCaptureOptions
{
    public SunnyNetCaptureOptions(IEnumerable<string> processNames)
    {
        ArgumentNullException.ThrowIfNull(processNames);
        var names = processNames.ToArray();
        if (names.Length == 0)
        {
            throw new ArgumentException("At least one approved process name is required.", nameof(processNames));
        }
        if (names.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Process names cannot be empty.", nameof(processNames));
        }
        // Example: " a.exe" and "A.EXE" yield just "a.exe".
        ProcessNames = names.Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<string> ProcessNames { get; }
}

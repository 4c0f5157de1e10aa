/*
 * Compares a camera DLL package with installed copies by SHA-256 hash. It stages the package into
 * a folder named after its hash, where it reuses any existing file only if the bytes match.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Barrage.Desktop.Presentation;

public static class CameraUpdateFiles
{
    public static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns 64 uppercase hex characters, used both for equality checks and as the staging
        // folder name.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    public static bool Matches(string? installed, string package)
    {
        try { return !string.IsNullOrWhiteSpace(installed) && File.Exists(installed) && Hash(installed) == Hash(package); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    public static string Stage(string package, string root)
    {
        var destination = Path.Combine(root, Hash(package));
        Directory.CreateDirectory(destination);
        var target = Path.Combine(destination, "AlvaZo.VirtualCamera.DirectShow.dll");
        // An existing target is never overwritten. If it differs from the package, the check below
        // throws.
        if (!File.Exists(target)) File.Copy(package, target);
        if (!Matches(target, package)) throw new IOException("Staged camera verification failed.");
        return target;
    }
}

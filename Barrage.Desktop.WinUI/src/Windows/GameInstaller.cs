using System.Diagnostics;
using System.Text.Json;
using Barrage.Desktop.Presentation;
using SharpCompress.Readers;

namespace Barrage.Desktop.WinUI.Windows;

/// <summary>
/// Installs each game into its own folder under %LOCALAPPDATA%\RalnoVik\Games, named by the game
/// id. A finished install holds a metadata file with the installed version and the executable
/// found in the package; a game counts as installed only when that file names the catalog version
/// and the executable exists, so a new catalog version installs again.
/// </summary>
internal sealed class GameInstaller
{
    private const string MetadataFileName = "ralnovik-install.json";
    private readonly string _root;

    public GameInstaller(string? root = null)
    {
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoVik", "Games");
    }

    public bool IsInstalled(GameCatalogItem game)
        => GetExecutablePath(game) is not null;

    public void OpenFolder(GameCatalogItem game)
    {
        var folder = GetGameFolder(game.Id);
        if (!IsInstalled(game))
            throw new InvalidOperationException(App.Localization.Get("game.error.not_installed"));
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Starts the installed executable in its own folder and returns the process; the caller owns
    /// and disposes it.
    /// </summary>
    public Process Launch(GameCatalogItem game)
    {
        var executable = GetExecutablePath(game)
            ?? throw new InvalidOperationException(App.Localization.Get("game.error.not_installed"));
        RalnoVikLog.Write("game", $"launch game={game.Id} version={game.Version}");
        return Process.Start(new ProcessStartInfo(executable)
        {
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false
        }) ?? throw new InvalidOperationException($"The game process did not start: {executable}");
    }

    /// <summary>
    /// Extracts a .zip, .rar or .package file (the format is read from its content) into a staging
    /// folder, which replaces the game's folder only once the whole package is out and its
    /// executable found. An entry whose path leaves the folder fails the install. Progress is 0–100.
    /// </summary>
    public Task InstallAsync(
        GameCatalogItem game,
        string packagePath,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        var folder = GetGameFolder(game.Id);
        var staging = folder + ".installing";
        return Task.Run(async () =>
        {
            DeleteFolder(staging);
            try
            {
                var stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
                // Entries are read once in archive order, which a solid RAR requires; progress is
                // the share of the package read so far.
                await using (var package = File.OpenRead(packagePath))
                using (var reader = ReaderFactory.Open(package))
                {
                    while (reader.MoveToNextEntry())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entry = reader.Entry;
                        if (entry.IsDirectory)
                            continue;
                        var target = Path.GetFullPath(Path.Combine(stagingRoot, entry.Key ?? string.Empty));
                        if (!target.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException($"The game package has an entry outside its folder: {entry.Key}");
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        await using (var input = reader.OpenEntryStream())
                        await using (var output = File.Create(target))
                            await input.CopyToAsync(output, cancellationToken);
                        progress.Report(package.Position * 100d / Math.Max(1, package.Length));
                    }
                }

                var executable = FindExecutable(staging, game.ExecutableName)
                    ?? throw new InvalidDataException(App.Localization.Get("game.error.not_installed"));
                var metadata = new GameInstallMetadata(game.Id, game.Version, Path.GetRelativePath(staging, executable));
                await File.WriteAllTextAsync(
                    Path.Combine(staging, MetadataFileName), JsonSerializer.Serialize(metadata), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                DeleteFolder(folder);
                Directory.Move(staging, folder);
                progress.Report(100);
            }
            catch
            {
                DeleteFolder(staging);
                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Lists running processes started from an installed game's executable. Each returned process
    /// belongs to the caller, who disposes it.
    /// </summary>
    public IReadOnlyList<RunningInstalledGame> FindRunningGames()
    {
        var executables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(_root))
        {
            foreach (var folder in Directory.EnumerateDirectories(_root))
            {
                if (ReadMetadata(folder) is { } metadata && ResolveExecutable(folder, metadata) is { } executable)
                    executables[executable] = metadata.Id;
            }
        }

        var names = executables.Keys
            .SelectMany(path => new[] { Path.GetFileName(path), Path.GetFileNameWithoutExtension(path) })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var running = new List<RunningInstalledGame>();
        foreach (var process in Process.GetProcesses())
        {
            var kept = false;
            try
            {
                // Windows names a process without its .exe extension, other systems by the file
                // name; the module path settles which install it came from.
                if (names.Contains(process.ProcessName) &&
                    process.MainModule?.FileName is { } path &&
                    executables.TryGetValue(Path.GetFullPath(path), out var gameId))
                {
                    running.Add(new RunningInstalledGame(gameId, path, process, process.StartTime));
                    kept = true;
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // The process exited or cannot be inspected.
            }
            finally
            {
                if (!kept)
                    process.Dispose();
            }
        }

        return running;
    }

    private string? GetExecutablePath(GameCatalogItem game)
    {
        var folder = GetGameFolder(game.Id);
        return ReadMetadata(folder) is { } metadata &&
            string.Equals(metadata.Id, game.Id, StringComparison.Ordinal) &&
            string.Equals(metadata.Version, game.Version, StringComparison.Ordinal)
                ? ResolveExecutable(folder, metadata)
                : null;
    }

    /// <summary>
    /// The id names the folder, so it must be a plain folder name.
    /// </summary>
    private string GetGameFolder(string gameId)
    {
        if (string.IsNullOrWhiteSpace(gameId) || gameId is "." or ".." ||
            gameId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || gameId.IndexOfAny(['/', '\\', ':']) >= 0)
            throw new InvalidDataException($"The game id cannot name a folder: {gameId}");
        return Path.Combine(_root, gameId);
    }

    private static GameInstallMetadata? ReadMetadata(string folder)
    {
        var path = Path.Combine(folder, MetadataFileName);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<GameInstallMetadata>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? ResolveExecutable(string folder, GameInstallMetadata metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata.ExecutableRelativePath))
            return null;
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, metadata.ExecutableRelativePath));
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The catalog names the executable by file name; a package may keep it in a subfolder, and
    /// the one nearest the top wins.
    /// </summary>
    private static string? FindExecutable(string folder, string executableName)
    {
        if (string.IsNullOrWhiteSpace(executableName))
            return null;
        var direct = Path.Combine(folder, executableName);
        if (File.Exists(direct))
            return direct;
        return Directory.EnumerateFiles(folder, Path.GetFileName(executableName), SearchOption.AllDirectories)
            .OrderBy(path => path.Count(character => character == Path.DirectorySeparatorChar))
            .FirstOrDefault();
    }

    private static void DeleteFolder(string folder)
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }
}

/*
 * Record pairing a launched game's id and executable path with its Process and start time.
 */
using System.Diagnostics;

namespace Barrage.Desktop.WinUI.Windows;

internal sealed record RunningInstalledGame(
    string GameId,
    string ExecutablePath,
    Process Process,
    DateTime StartTime);

using AlvaZo.Diagnostics;

namespace Barrage.Desktop.Presentation;

/// <summary>
/// The desktop's two diagnostic logs over DiagnosticLogStore: workspace.log for the app and
/// game.log for game delivery, billing and health.
/// </summary>
public static class RalnoVikLog
{
    public static void Write(string scope, string message) => DiagnosticLogStore.Write("workspace.log", scope, message);

    public static void Game(string scope, string message) => DiagnosticLogStore.Write("game.log", scope, message);

    public static void Maintain() => DiagnosticLogStore.Maintain();
}

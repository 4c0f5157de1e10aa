namespace Barrage.Desktop.WinUI.Services;

/// <summary>
/// What MainWindow hands the workspace page on navigation: the platform account, the username
/// billing charges and the access token of the signed-in session.
/// </summary>
public sealed record WorkspaceLoginContext(string PlatformAccount, string BillingUsername, string AccessToken);

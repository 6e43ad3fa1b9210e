namespace SyreMex.App.Services;

/// <summary>
/// What a game folder holds: whether it is the right game folder and whether the connector mod is
/// installed, by this app (managed, with a registry) or by hand (portable).
/// </summary>
public sealed record ModInspection(
    bool IsGameDirectoryValid,
    bool IsInstalled,
    bool IsManagedInstallation,
    string? InstalledVersion,
    string Message);

/// <summary>
/// Outcome of an install or uninstall; InstalledVersion is set after a successful install.
/// </summary>
public sealed record ModOperationResult(bool Success, string Message, string? InstalledVersion = null);

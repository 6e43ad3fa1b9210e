namespace SyreMex.App.Services;

/// <summary>
/// Whether the public overlay URLs can be used, with the text shown next to the status light.
/// </summary>
public sealed record PublicSourceState(bool IsReady, string Message);

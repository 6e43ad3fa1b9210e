using SyreMex.App.Services;

namespace SyreMex.App.ViewModels;

/// <summary>An alert media file on disk with the cloud reference kept at its index.</summary>
public sealed record AlertMediaChoice(string Path, CloudMediaReference? Reference);

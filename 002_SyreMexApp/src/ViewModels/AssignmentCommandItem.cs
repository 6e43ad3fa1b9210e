namespace SyreMex.App.ViewModels;

/// <summary>One game command of an assignment: the catalog entry it was chosen from.</summary>
public sealed record AssignmentCommandItem(
    string Key,
    string Name,
    string Category,
    int? InternalId,
    string Icon,
    string? ImagePath);

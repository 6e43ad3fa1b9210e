/*
 * Summarises a named assignment group tied to one game key and installation, with its assignment
 * count.
 */
namespace SyreMex.Core.Assignments;

public sealed record AssignmentGroup(
    Guid Id,
    string Name,
    string GameKey,
    Guid GameInstallationId,
    int AssignmentCount);

/*
 * Holds one immutable row of three display strings: viewer, name and detail.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using SyreMex.App.ViewModels;

namespace SyreMex.App;

/// <summary>
/// As a positional record, two rows are equal when all three strings match.
/// </summary>
public sealed record RobloxMemberRow(string Viewer, string Name, string Detail);

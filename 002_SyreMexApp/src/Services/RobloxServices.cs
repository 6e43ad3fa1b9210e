/*
 * Declares the status values for Roblox chat registration, chat command outcomes, joins, account
 * links, user lookups and private-server link forms.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace SyreMex.App.Services;

public enum RobloxChatRegistrationKind
{
    None,
    Username,
    InvalidUsername
}

/// <summary>
/// These values combine lookup outcomes (NotFound, Unavailable), link outcomes (Taken, Cooldown)
/// and join outcomes, but the join outcome AlreadyWaiting has no match here.
/// </summary>
public enum RobloxChatStatus
{
    Ignored,
    InvalidName,
    NotFound,
    Unavailable,
    Taken,
    Cooldown,
    Entered,
    AlreadyInside,
    Waiting,
    Full,
    KnockedOut,
    Registered
}

public enum RobloxJoinStatus
{
    Entered,
    AlreadyInside,
    Waiting,
    AlreadyWaiting,
    Full,
    KnockedOut
}

public enum RobloxLinkStatus
{
    Linked,
    Changed,
    Unchanged,
    Taken,
    Cooldown
}

public enum RobloxLookupStatus
{
    Found,
    NotFound,
    Unavailable
}

public enum RobloxPrivateServerLinkKind
{
    LinkCode,
    Share
}

/*
 * Holds the display state of one game group in the main list and raises PropertyChanged through
 * the shared Set helper, but only when a settable property really changes, so a bound view
 * refreshes on actual edits only. Id, GameKey and GameDisplayName are fixed at construction.
 * GameKey also picks the Icon glyph and, through ResolveGameLogoPath, the logo file name. Because
 * Icon depends only on the immutable GameKey, it needs no change notification of its own.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace SyreMex.App.ViewModels;

/// <summary>A game group of the main list: its game, connector address, mod state and game modes.</summary>
public sealed class GroupListItem : INotifyPropertyChanged
{
    private string _name;
    private string _directoryPath = string.Empty;
    private string _connectorBaseUrl = string.Empty;
    private int _assignmentCount;
    private bool _isOperating;
    private bool _isModInstalled;
    private bool _isModManaged;
    private string? _installedModVersion;
    /// <summary>
    /// A group counts as available under the plan until something sets this to false; every other
    /// flag starts false.
    /// </summary>
    private bool _isAvailableUnderPlan = true;
    /// <summary>
    /// These three game-mode flags are each named for one game, but nothing in this class ties them
    /// to GameKey, so any group can hold any of them.
    /// </summary>
    private bool _marioKartPlayWithoutItemBoxes;
    private bool _bbr2PlayWithoutTrackPowerUps;
    private bool _strikersPlayWithoutAutomaticItems;

    public GroupListItem(Guid id, string name, string gameKey, string gameDisplayName)
    {
        Id = id;
        _name = name;
        GameKey = gameKey;
        GameDisplayName = gameDisplayName;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; }
    public string GameKey { get; }
    public string GameDisplayName { get; }
    /// <summary>
    /// Keys are matched exactly and case-sensitively. Any key not listed, including an empty one,
    /// falls through to the generic controller glyph.
    /// </summary>
    public string Icon => GameKey switch
    {
        "roblox_parque" => "🪩",
        "roblox_carrera" => "🏎",
        "roblox_batalla" => "⚔",
        "roblox_bolera" => "🎳",
        "camionlive" => "🚚",
        "asediolive" => "🏰",
        "pvz_fusion" => "♟",
        "mario_kart" => "◆",
        "bbr2" => "🏁",
        "crash_bandicoot" => "🍊",
        "mario_strikers" => "⚽",
        _ => "🎮"
    };

    public string Name { get => _name; set => Set(ref _name, value); }
    public string DirectoryPath { get => _directoryPath; set => Set(ref _directoryPath, value); }
    public string ConnectorBaseUrl { get => _connectorBaseUrl; set => Set(ref _connectorBaseUrl, value); }
    public int AssignmentCount { get => _assignmentCount; set => Set(ref _assignmentCount, value); }
    public bool IsOperating { get => _isOperating; set => Set(ref _isOperating, value); }
    public bool IsModInstalled { get => _isModInstalled; set => Set(ref _isModInstalled, value); }
    public bool IsModManaged { get => _isModManaged; set => Set(ref _isModManaged, value); }
    public string? InstalledModVersion { get => _installedModVersion; set => Set(ref _installedModVersion, value); }
    public bool IsAvailableUnderPlan { get => _isAvailableUnderPlan; set => Set(ref _isAvailableUnderPlan, value); }
    public bool MarioKartPlayWithoutItemBoxes { get => _marioKartPlayWithoutItemBoxes; set => Set(ref _marioKartPlayWithoutItemBoxes, value); }
    public bool BBR2PlayWithoutTrackPowerUps { get => _bbr2PlayWithoutTrackPowerUps; set => Set(ref _bbr2PlayWithoutTrackPowerUps, value); }
    public bool StrikersPlayWithoutAutomaticItems { get => _strikersPlayWithoutAutomaticItems; set => Set(ref _strikersPlayWithoutAutomaticItems, value); }

    /// <summary>The game's logo next to the program: Assets/Games/{gameKey}.png.</summary>
    public static string ResolveGameLogoPath(string gameKey) =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Games", gameKey + ".png");

    /// <summary>
    /// The default equality comparer compares strings by value, so assigning "Sala" over "Sala"
    /// raises nothing. For bools and ints, only a different value notifies.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // The name comes from CallerMemberName, so each property setter reports its own property
        // name without passing a string.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

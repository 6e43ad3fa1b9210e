/*
 * Keeps per-account data folders for the active account code under two roots: the project root and
 * the shared SelvaLix folder in local application data. Activate validates and stores the code,
 * then on a code's first activation copies older unscoped settings into its folders. ProjectPath
 * and LocalPath build paths under Accounts/<code>, or under Accounts/_inactive before any
 * activation. Marker files record which accounts are initialized and which one received the legacy
 * data. All reads and writes of the active code go through one lock.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SyreMex.App.Services;

public static class AccountProfileStorage
{
    /// <summary>
    /// Guards _accountCode and _legacyDataChecked. C# locks are re-entrant, so FindProjectRoot can
    /// take Gate again inside Activate or ProjectPath without blocking.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Root-level files in the shared local folder that are copied into the local folder of the
    /// first activated account.
    /// </summary>
    private static readonly string[] LocalConfigurationFiles =
    [
        "congratulations.json",
        "free-media-layer.json",
        "leaderboards.json",
        "last-activity.json",
        "tts-settings.json",
        "victory-defeat.json"
    ];
    private static string? _accountCode;
    private static bool _legacyDataChecked;

    public static string? ActiveAccountCode
    {
        get { lock (Gate) return _accountCode; }
    }

    public static void Activate(string accountCode)
    {
        var normalized = NormalizeAccountCode(accountCode);
        lock (Gate)
        {
            _accountCode = normalized;
            MigrateProjectConfiguration(normalized);
            MigrateLocalConfiguration(normalized);
        }
    }

    /// <summary>
    /// For example, ProjectPath("SyreMex", "app-state.json") gives &lt;project
    /// root&gt;/UserData/Accounts/&lt;code&gt;/SyreMex/app-state.json.
    /// </summary>
    public static string ProjectPath(params string[] parts)
    {
        lock (Gate)
            return Combine(Path.Combine(FindProjectRoot(), "UserData", "Accounts", _accountCode ?? "_inactive"), parts);
    }

    public static string LocalPath(params string[] parts)
    {
        lock (Gate)
            return Combine(Path.Combine(SharedLocalRoot(), "Accounts", _accountCode ?? "_inactive"), parts);
    }

    /// <summary>
    /// Walks up from the current directory, then from the base directory, looking for SyreMex.sln.
    /// Without it, falls back to the local SelvaLix folder and, once per process, copies
    /// BaseDirectory/UserData there if the target folder is absent.
    /// </summary>
    public static string FindProjectRoot()
    {
        foreach (var start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
        {
            for (var directory = new DirectoryInfo(start); directory is not null; directory = directory.Parent)
                if (File.Exists(Path.Combine(directory.FullName, "SyreMex.sln")))
                    return directory.FullName;
        }

        var localRoot = SharedLocalRoot();
        lock (Gate)
        {
            if (!_legacyDataChecked)
            {
                // The flag is set before copying, so a copy that fails is not retried in this
                // process, and its IO and access errors are ignored.
                _legacyDataChecked = true;
                var legacyUserData = Path.Combine(AppContext.BaseDirectory, "UserData");
                var localUserData = Path.Combine(localRoot, "UserData");
                if (Directory.Exists(legacyUserData) && !Directory.Exists(localUserData))
                {
                    try { CopyDirectoryIfPresent(legacyUserData, localUserData); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
        }

        return localRoot;
    }

    /// <summary>
    /// Runs on every activation but returns at the account's .initialized marker. The .legacy-owner
    /// marker lets only the first account activated under this root receive the old unscoped files.
    /// </summary>
    private static void MigrateProjectConfiguration(string accountCode)
    {
        var root = Path.Combine(FindProjectRoot(), "UserData");
        var accounts = Path.Combine(root, "Accounts");
        var accountRoot = Path.Combine(accounts, accountCode);
        var marker = Path.Combine(accountRoot, ".initialized");
        if (File.Exists(marker))
            return;

        Directory.CreateDirectory(accountRoot);
        var ownerMarker = Path.Combine(accounts, ".legacy-owner");
        if (!File.Exists(ownerMarker))
        {
            CopyFileIfPresent(Path.Combine(root, "SyreMex", "app-state.json"), Path.Combine(accountRoot, "SyreMex", "app-state.json"));
            CopyFileIfPresent(Path.Combine(root, "SelvaLix", "alerts", "general-alert-groups.json"), Path.Combine(accountRoot, "SelvaLix", "alerts", "general-alert-groups.json"));
            CopyFileIfPresent(Path.Combine(root, "SelvaLix", "overlays", "designs.json"), Path.Combine(accountRoot, "SelvaLix", "overlays", "designs.json"));
            CopyDirectoryIfPresent(Path.Combine(root, "SelvaLix", "overlays", "published"), Path.Combine(accountRoot, "SelvaLix", "overlays", "published"));
            // Both markers are written after the copies. If a copy throws, neither marker is
            // written and the next activation retries, skipping files already copied.
            WriteMarker(ownerMarker, accountCode);
        }

        WriteMarker(marker, accountCode);
    }

    private static void MigrateLocalConfiguration(string accountCode)
    {
        var localRoot = SharedLocalRoot();
        var localAccounts = Path.Combine(localRoot, "Accounts");
        var localAccountRoot = Path.Combine(localAccounts, accountCode);
        var marker = Path.Combine(localAccountRoot, ".initialized");
        if (File.Exists(marker))
            return;

        Directory.CreateDirectory(localAccountRoot);
        var ownerMarker = Path.Combine(localAccounts, ".legacy-owner");
        if (!File.Exists(ownerMarker))
        {
            foreach (var fileName in LocalConfigurationFiles)
                CopyFileIfPresent(Path.Combine(localRoot, fileName), Path.Combine(localAccountRoot, fileName));
            WriteMarker(ownerMarker, accountCode);
        }

        WriteMarker(marker, accountCode);
    }

    /// <summary>
    /// Trims and upper-cases, so " dlg-ab12-cd34 " becomes "DLG-AB12-CD34". Null or any other shape
    /// throws InvalidOperationException.
    /// </summary>
    private static string NormalizeAccountCode(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (!Regex.IsMatch(normalized, "^DLG-[A-Z0-9]{4}-[A-Z0-9]{4}$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("El código de cuenta no es válido para crear el perfil local.");
        return normalized;
    }

    private static string SharedLocalRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaLix");

    private static string Combine(string root, IEnumerable<string> parts) =>
        parts.Aggregate(root, Path.Combine);

    /// <summary>
    /// Never overwrites: an existing destination is kept as it is.
    /// </summary>
    private static void CopyFileIfPresent(string source, string destination)
    {
        if (!File.Exists(source) || File.Exists(destination)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: false);
    }

    /// <summary>
    /// Recurses through all subfolders, keeping each file's path relative to the source.
    /// </summary>
    private static void CopyDirectoryIfPresent(string source, string destination)
    {
        if (!Directory.Exists(source))
            return;
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            CopyFileIfPresent(file, Path.Combine(destination, relative));
        }
    }

    /// <summary>
    /// The marker holds the account code and a round-trip UTC timestamp on two lines, though only
    /// its existence is checked here.
    /// </summary>
    private static void WriteMarker(string path, string accountCode)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, $"{accountCode}{Environment.NewLine}{DateTimeOffset.UtcNow:O}");
    }
}

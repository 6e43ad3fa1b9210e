/*
 * Appends timestamped one-line entries to activity.log under the project root's
 * UserData/SelvaLix/logs and rotates the file at 2 MiB into up to five numbered backups. Disk and
 * permission errors drop the entry silently.
 */
using System.IO;
using System.Text;

namespace SyreMex.App.Services;

public sealed class ActivityLogService
{
    private const long MaximumBytes = 2 * 1024 * 1024;
    private const int BackupCount = 5;
    private readonly object _sync = new();

    public ActivityLogService()
    {
        LogFilePath = Path.Combine(FindProjectRoot(), "UserData", "SelvaLix", "logs", "activity.log");
    }

    public string LogFilePath { get; }

    public void Append(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Removes control characters except tab, so a message never spans lines, then keeps at
        // most 2000 characters.
        var sanitized = new string(message
            .Where(character => !char.IsControl(character) || character == '\t')
            .Take(2000)
            .ToArray());
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}\t{sanitized}{Environment.NewLine}";

        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                RotateIfNeeded();
                File.AppendAllText(LogFilePath, line, new UTF8Encoding(false));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Size is checked before appending, so the file can pass 2 MiB by one line. Backup .5 is
    /// deleted, the others shift up from .4 to .5 down to .1 to .2, and then the live log becomes
    /// .1.
    /// </summary>
    private void RotateIfNeeded()
    {
        if (!File.Exists(LogFilePath) || new FileInfo(LogFilePath).Length < MaximumBytes)
            return;

        var oldestBackup = $"{LogFilePath}.{BackupCount}";
        if (File.Exists(oldestBackup))
            File.Delete(oldestBackup);

        for (var index = BackupCount - 1; index >= 1; index--)
        {
            var source = $"{LogFilePath}.{index}";
            if (File.Exists(source))
                File.Move(source, $"{LogFilePath}.{index + 1}");
        }

        File.Move(LogFilePath, $"{LogFilePath}.1");
    }

    private static string FindProjectRoot() =>
        AccountProfileStorage.FindProjectRoot();
}

using System.Runtime.CompilerServices;

// The overlay server listens on its one fixed loopback port, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyreMex.App.Tests;

internal static class TestData
{
    /// <summary>The app keeps its files under the user's local app data; the tests get their own.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var root = Path.Combine(Path.GetTempPath(), "syremex-app-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    public static string SecureStorePath(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaLix", "secure", fileName);
}

// Stand-in for the MelonLoader mod loader: the base class a mod derives from, its console logger
// and its UserData folder. Only the members the PvZ mod calls; the host example plays the loader.
namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string message) => Console.WriteLine(message);
        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
        public static void Error(string message) => Console.Error.WriteLine("[Error] " + message);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(AppContext.BaseDirectory, "UserData");
    }
}

// Stand-in for MelonLoader (mod base class, logger, environment, MelonInfo attribute).
using System;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        protected MelonMod() { MelonLogger.Prefix = GetType().Assembly.GetName().Name; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        // The log name in brackets; set from the mod's assembly name when the mod is created.
        public static string Prefix { get; set; } = "PriviRo";

        /// <summary>
        /// Writes only to standard output, with no timestamp; MelonLoader also timestamps each line
        /// and writes it to its log file.
        /// </summary>
        public static void Msg(string text) => Console.Out.WriteLine($"[{Prefix}] {text}");
        public static void Msg(object obj) => Msg(obj?.ToString());
        public static void Warning(string text) => Console.Out.WriteLine($"[{Prefix}] [Warning] {text}");
        public static void Error(string text) => Console.Out.WriteLine($"[{Prefix}] [Error] {text}");
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// A relative path in this stub, unlike MelonLoader's, which lies under the game folder.
        /// </summary>
        public static string UserDataDirectory { get; set; } = "UserData";
    }
}

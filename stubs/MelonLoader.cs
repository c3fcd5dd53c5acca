// Stand-in for MelonLoader, the mod loader that the game runs: the mod base class with its hooks,
// the logger that prints each line with the mod's name, the MelonInfo attribute, and the loader's
// way of finding a mod through that attribute and creating it.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }

        // Host's: creates the mod that the assembly names in its MelonInfo attribute, as the
        // loader does for each assembly in the Mods folder; null when it names none.
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType)) return null;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            public void Msg(string text) => Write(name, "", text);
            public void Error(string text) => Write(name, "[ERROR] ", text);
        }

        // The static calls name the mod whose assembly made them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string text) => Write(NameOf(Assembly.GetCallingAssembly()), "", text);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write(NameOf(Assembly.GetCallingAssembly()), "[WARNING] ", text);

        private static string NameOf(Assembly caller) => caller.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? caller.GetName().Name;
        private static void Write(string name, string level, string text) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {level}{text}");
    }
}

// Stand-in for MelonLoader: the melon types (base, typed base, mod), the assembly record and the MelonInfo attribute.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelonLoader
{
    /// <summary>A loaded mod: its info, logger, Harmony instance and lifecycle callbacks.</summary>
    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> Registry = new();

        /// <summary>Every melon registered so far, in load order.</summary>
        public static IReadOnlyList<MelonBase> RegisteredMelons => Registry.AsReadOnly();

        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    /// <summary>Base of one kind of melon; RegisteredMelons lists the registered melons of that kind.</summary>
    public abstract class MelonTypeBase<T> : MelonBase where T : MelonTypeBase<T>
    {
        public static new IReadOnlyList<T> RegisteredMelons => Registry.OfType<T>().ToList().AsReadOnly();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod> { }

    /// <summary>An assembly the loader loaded melons from.</summary>
    public sealed class MelonAssembly
    {
        internal static readonly List<MelonAssembly> Loaded = new();
        internal readonly List<MelonBase> Melons = new();

        internal MelonAssembly(System.Reflection.Assembly assembly) { Assembly = assembly; }

        internal System.Reflection.Assembly Assembly { get; }

        public static IReadOnlyList<MelonAssembly> LoadedAssemblies => Loaded.AsReadOnly();
        public IReadOnlyList<MelonBase> LoadedMelons => Melons.AsReadOnly();
    }

    /// <summary>Names the melon type of an assembly, with its name, version and author.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }
}

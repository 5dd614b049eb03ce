// Stand-in for MelonLoader: the loader's own part, for the launcher and tests (MelonLoader.StandIn): game folder,
// loading melons from an assembly by its [assembly: MelonInfo], bare melons, and calling the lifecycle callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader.Utils;

namespace MelonLoader.StandIn
{
    public static class Loader
    {
        private static readonly MelonLogger.Instance Log = new("MelonLoader");
        private static readonly HashSet<string> HarmonyIds = new();

        /// <summary>The game folder; UserData is its subfolder.</summary>
        public static string GameFolder => MelonEnvironment.GameRootDirectory;

        /// <summary>Starts a fresh launch in the given game folder: creates &lt;folder&gt;/UserData, takes back the
        /// Harmony patches of the melons loaded before, and forgets those melons, the loaded assemblies and the
        /// preferences (the preferences file is read again at next use).</summary>
        public static void SetGameFolder(string folder)
        {
            foreach (var melon in MelonBase.Registry)
            {
                try { melon.HarmonyInstance?.UnpatchAll(melon.HarmonyInstance.Id); }
                catch (Exception e) { Log.Warning($"Couldn't unpatch {melon.Info?.Name}: {e.Message}"); }
            }
            MelonBase.Registry.Clear();
            MelonAssembly.Loaded.Clear();
            HarmonyIds.Clear();
            MelonPreferences.Reset();
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(folder);
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        }

        /// <summary>Creates the melon named by the assembly's [assembly: MelonInfo], sets its Info, LoggerInstance and
        /// HarmonyInstance, and registers it (RegisteredMelons, MelonAssembly.LoadedAssemblies) after those loaded
        /// before. Loading the same assembly again returns its melons without creating new ones.</summary>
        public static IReadOnlyList<MelonBase> LoadMelons(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            var known = MelonAssembly.Loaded.FirstOrDefault(a => a.Assembly == assembly);
            if (known != null) return known.LoadedMelons;

            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                Log.Error($"{assembly.GetName().Name} has no MelonInfo attribute; nothing loaded from it.");
                return Array.Empty<MelonBase>();
            }
            if (info.SystemType == null || !typeof(MelonBase).IsAssignableFrom(info.SystemType) || info.SystemType.IsAbstract)
            {
                Log.Error($"{assembly.GetName().Name}: MelonInfo names {info.SystemType?.FullName ?? "no type"}, which isn't a melon type.");
                return Array.Empty<MelonBase>();
            }

            MelonBase melon;
            try { melon = (MelonBase)Activator.CreateInstance(info.SystemType, nonPublic: true); }
            catch (Exception e)
            {
                Log.Error($"Couldn't create {info.Name}: {(e as TargetInvocationException)?.InnerException ?? e}");
                return Array.Empty<MelonBase>();
            }
            var record = new MelonAssembly(assembly);
            Register(melon, info);
            record.Melons.Add(melon);
            MelonAssembly.Loaded.Add(record);
            Log.Msg($"{info.Name} v{info.Version}" + (string.IsNullOrEmpty(info.Author) ? "" : $" by {info.Author}") + " loaded");
            return record.LoadedMelons;
        }

        /// <summary>Registers a melon with this name that comes from no assembly (it does nothing in its callbacks).</summary>
        public static MelonBase RegisterBareMelon(string name, string version = "1.0.0", string author = null)
        {
            var melon = new BareMelon();
            Register(melon, new MelonInfoAttribute(typeof(BareMelon), name, version, author));
            return melon;
        }

        public static void CallInitialize() => CallAll(m => m.OnInitializeMelon(), nameof(MelonBase.OnInitializeMelon));
        public static void CallLateInitialize() => CallAll(m => m.OnLateInitializeMelon(), nameof(MelonBase.OnLateInitializeMelon));
        public static void CallUpdate() => CallAll(m => m.OnUpdate(), nameof(MelonBase.OnUpdate));
        public static void CallFixedUpdate() => CallAll(m => m.OnFixedUpdate(), nameof(MelonBase.OnFixedUpdate));
        public static void CallLateUpdate() => CallAll(m => m.OnLateUpdate(), nameof(MelonBase.OnLateUpdate));

        /// <summary>OnApplicationQuit on every melon, then the preferences are saved.</summary>
        public static void CallApplicationQuit()
        {
            CallAll(m => m.OnApplicationQuit(), nameof(MelonBase.OnApplicationQuit));
            try { MelonPreferences.Save(true); }
            catch (Exception e) { Log.Error("Couldn't save preferences: " + e); }
        }

        private static void Register(MelonBase melon, MelonInfoAttribute info)
        {
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            var id = info.Name;
            for (var n = 2; !HarmonyIds.Add(id); n++) id = $"{info.Name}#{n}";
            melon.HarmonyInstance = new HarmonyLib.Harmony(id);
            MelonBase.Registry.Add(melon);
        }

        // An exception in one melon's callback is logged on that melon's logger; the others still run.
        private static void CallAll(Action<MelonBase> call, string what)
        {
            foreach (var melon in MelonBase.Registry.ToArray())
            {
                try { call(melon); }
                catch (Exception e) { (melon.LoggerInstance ?? Log).Error($"{what} failed: {e}"); }
            }
        }

        private sealed class BareMelon : MelonMod { }
    }
}

// The launcher: plays the loader's and the game's part. It finds the melons (BoneLib, Timeline, the mod) by their
// MelonInfo, calls their callbacks in MelonLoader's order, loads a level with a player rig and runs frames on game time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.StandIn;
using MelonLoader;
using MelonLoader.StandIn;
using UnityEngine;
using UnityEngine.StandIn;

namespace Game;

public sealed class Launcher
{
    public const float FrameSeconds = 1f / 60f;

    /// <summary>Registers every melon found next to the launcher (plus bare ones named in extraMelons) in the game
    /// folder, then initialises them: OnInitializeMelon for all, then OnLateInitializeMelon for all.</summary>
    public Launcher(string gameFolder, params string[] extraMelons)
    {
        Loader.SetGameFolder(gameFolder);
        foreach (var name in extraMelons) Loader.RegisterBareMelon(name);
        foreach (var assembly in MelonAssemblies()) Loader.LoadMelons(assembly);
        Loader.CallInitialize();
        Loader.CallLateInitialize();
    }

    public RigManager Rig { get; private set; }

    /// <summary>A new scene with the game's surface cards and a player rig; BoneLib raises loading and loaded.</summary>
    public RigManager LoadLevel(string title = "Test Range")
    {
        Engine.LoadScene();
        Warehouse.MakeReady();
        Warehouse.AddDataCard("SLZ.Backlot.SurfaceDataCard.Blood");
        new GameObject("Floor") { transform = { position = new Vector3(0f, -0.5f, 0f), localScale = new Vector3(50f, 1f, 50f) } }
            .AddComponent<BoxCollider>();
        Rig = Rigs.CreatePlayer(Vector3.zero);
        BoneLib.StandIn.Levels.Load(title, Rig);
        return Rig;
    }

    /// <summary>One frame: the fixed steps that are due (50 Hz), then the updates and late updates.</summary>
    public void Frame(float seconds = FrameSeconds)
    {
        for (int steps = Engine.BeginFrame(seconds); steps > 0; steps--)
        {
            Engine.BeginFixedStep();
            Loader.CallFixedUpdate();
            Engine.EndFixedStep();
        }
        Loader.CallUpdate();
        Loader.CallLateUpdate();
    }

    public void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameSeconds) Frame();
    }

    public void Quit() => Loader.CallApplicationQuit();

    /// <summary>The assemblies beside the launcher that carry a MelonInfo, each after the melons it references.</summary>
    private static IEnumerable<Assembly> MelonAssemblies()
    {
        var found = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
            .Select(TryLoad)
            .Where(a => a?.GetCustomAttribute<MelonInfoAttribute>() != null)
            .ToList();
        var names = found.Select(a => a.GetName().Name).ToHashSet();
        var ordered = new List<Assembly>();
        void Visit(Assembly a)
        {
            if (ordered.Contains(a)) return;
            foreach (var r in a.GetReferencedAssemblies().Where(r => names.Contains(r.Name)))
                Visit(found.First(f => f.GetName().Name == r.Name));
            ordered.Add(a);
        }
        foreach (var a in found.OrderBy(a => a.GetName().Name)) Visit(a);
        return ordered;
    }

    private static Assembly TryLoad(string path)
    {
        try { return Assembly.Load(AssemblyName.GetAssemblyName(path)); }
        catch { return null; }
    }
}

// Test helpers: one in-process launch shared by the tests (the mod keeps static state, as one game launch does), and
// further launches as launcher processes on a game folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using BoneLib.StandIn;
using Game;
using Timeline.WorldRecording;
using TimelineClones;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimelineColliders.Tests;

public static class TestGame
{
    private static Launcher _game;
    private static readonly StringBuilder _log = new();

    /// <summary>The shared launch, started once in its own game folder with a level loaded.</summary>
    public static Launcher Shared
    {
        get
        {
            if (_game != null) return _game;
            var tee = new Tee(Console.Out, _log);
            Console.SetOut(tee);
            Folder = NewFolder();
            _game = new Launcher(Folder);
            _game.LoadLevel();
            return _game;
        }
    }

    public static string Folder { get; private set; }

    /// <summary>A fresh level in the shared launch, with no take and the settings as the tests expect them.</summary>
    public static Launcher Level()
    {
        var game = Shared;
        if (WorldPlayer.recording || WorldPlayer.playing) Press("Timeline", "Stop");
        game.LoadLevel();
        game.Frame();
        return game;
    }

    /// <summary>Runs frames until the deferred hook is in (8 s into a level, one per half second); with no id, until
    /// every queued hook is.</summary>
    public static void Hooked(string id = null)
    {
        bool applied() => id == null ? !Wiggles.Patches.Pending : Log.Contains("Hook ready: " + id);
        for (int i = 0; i < 60 * 60 && !applied(); i++) Shared.Frame();
        Assert.True(applied(), "hook " + (id ?? "queue") + " applied");
    }

    /// <summary>Presses a BoneMenu item as the player does.</summary>
    public static void Press(string page, string item) => Menu.Find(page, item).Press();

    /// <summary>Sets a Timeline Clones setting through its menu item; disposing sets it back.</summary>
    public static IDisposable Setting(string page, string item, object value)
    {
        var path = "Timeline Colliders/Timeline Clones" + (page.Length > 0 ? "/" + page : "");
        var element = Menu.Find(path, item);
        var old = element.Value;
        element.SetValue(value);
        return new Undo(() => element.SetValue(old));
    }

    /// <summary>Records a take of the given length through the Timeline menu, calling act each frame with the
    /// playhead (the player walks forward 1 m/s unless act moves the rig), then plays it until the clone has a
    /// body, and returns that body.</summary>
    internal static CloneBody RecordAndPlay(float seconds, Action<float> act = null)
    {
        var game = Shared;
        Press("Timeline", "Record");
        var rig = game.Rig.transform;
        while (WorldPlayer.playHead < seconds)
        {
            if (act != null) act(WorldPlayer.playHead);
            else rig.position += Vector3.forward * Launcher.FrameSeconds;
            game.Frame();
        }
        Press("Timeline", "Stop");
        rig.position = new Vector3(0f, 0f, -3f);
        Press("Timeline", "Play");
        for (int i = 0; i < 60 && Bodies().Count == 0; i++) game.Frame();
        return Bodies().Single();
    }

    internal static List<CloneBody> Bodies()
    {
        var list = new List<CloneBody>();
        ClonesMod.CollectBodies(list);
        return list;
    }

    /// <summary>All that the shared launch has logged so far.</summary>
    public static string Log { get { lock (_log) return _log.ToString(); } }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tc-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs the launcher as its own process on a game folder and returns what it printed.</summary>
    public static string Launch(string folder, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(typeof(Launcher).Assembly.Location);
        psi.ArgumentList.Add("--game");
        psi.ArgumentList.Add(folder);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"launcher exited with {p.ExitCode}: {err.Result}\n{output}");
        return output;
    }

    private sealed class Undo : IDisposable
    {
        private readonly Action _undo;
        public Undo(Action undo) { _undo = undo; }
        public void Dispose() => _undo();
    }

    private sealed class Tee : TextWriter
    {
        private readonly TextWriter _out;
        private readonly StringBuilder _copy;
        public Tee(TextWriter output, StringBuilder copy) { _out = output; _copy = copy; }
        public override Encoding Encoding => _out.Encoding;
        public override void Write(char value) { lock (_copy) _copy.Append(value); _out.Write(value); }
        public override void Write(string value) { lock (_copy) _copy.Append(value); _out.Write(value); }
        public override void WriteLine(string value) { lock (_copy) _copy.AppendLine(value); _out.WriteLine(value); }
    }
}

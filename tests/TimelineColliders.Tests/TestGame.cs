// Test helpers: one in-process launch shared by the tests (the mod keeps static state, as one game launch does), and
// further launches as launcher processes on a game folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Game;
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

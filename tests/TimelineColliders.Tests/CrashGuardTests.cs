// Crash guard across launches: each launch is a launcher process on one game folder; a launch given --no-quit (or
// fewer seconds) ends without OnApplicationQuit, as a crashed or killed game does.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TimelineColliders.Tests;

public class CrashGuardTests
{
    [Fact]
    public void TwoLoadingCrashesTurnSafeModeOnUntilTheMenuTurnsEverythingBackOn()
    {
        var folder = TestGame.NewFolder();
        TestGame.Launch(folder, "--seconds", "2", "--no-quit");
        var second = TestGame.Launch(folder, "--seconds", "2", "--no-quit");
        Assert.Contains("PROBLEM [Last Session]", second);
        Assert.Contains("PROBLEM [Crash] The last launch crashed while loading", second);
        Assert.Contains("[Page] Timeline Clones", second);
        Assert.Equal("1", Pref(folder, "CrashesWhileLoading"));

        var third = TestGame.Launch(folder, "--seconds", "2", "--no-quit");
        Assert.Contains("PROBLEM [Safe Mode] The game crashed while loading twice", third);
        Assert.DoesNotContain("[Page] Timeline Clones", third);
        Assert.Equal("true", Pref(folder, "SafeMode"));

        // Safe mode stays on after one more loading crash; this launch plays past its 20 s, takes the menu's way
        // back and is killed while playing.
        var fourth = TestGame.Launch(folder, "--seconds", "23", "--no-quit",
            "--at", "21", "Timeline Colliders:Turn Everything Back On (next launch)");
        Assert.Contains("PROBLEM [Safe Mode] Safe Mode is ON", fourth);
        Assert.DoesNotContain("[startup] hook", fourth);
        Assert.Equal("false", Pref(folder, "SafeMode"));

        var fifth = TestGame.Launch(folder, "--seconds", "9");
        Assert.Contains("PROBLEM [Last Session]", fifth);
        Assert.DoesNotContain("PROBLEM [Crash]", fifth);
        Assert.DoesNotContain("PROBLEM [Safe Mode]", fifth);
        Assert.Contains("Hook ready: ", fifth);
        Assert.Equal("0", Pref(folder, "CrashesWhileLoading"));

        Assert.DoesNotContain("PROBLEM", TestGame.Launch(folder, "--seconds", "1"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ACrashWhileAPartStartsTurnsThatPartOffUntilANewVersion(bool module)
    {
        var folder = TestGame.NewFolder();
        var marker = Path.Combine(folder, "UserData", "IxvaVel", "loading.marker");
        string part;
        if (module)
        {
            TestGame.Launch(folder, "--seconds", "1");
            // The module's stage lasts only inside OnInitializeMelon, where no launcher timing can stop: this marker
            // is what a hard crash there leaves.
            part = "module:Timeline Clones";
            File.WriteAllText(marker, DateTime.Now.ToString("o") + "\n" + part + "\n");
        }
        else
        {
            // Stops after the first hook went in and before the second.
            TestGame.Launch(folder, "--seconds", "8.25", "--no-quit");
            var stage = File.ReadAllLines(marker)[1];
            Assert.StartsWith("after hook:", stage);
            part = stage["after ".Length..];
        }
        var hook = part[5..];

        var next = TestGame.Launch(folder, "--seconds", "9");
        Assert.Contains("PROBLEM [Crash] The game crashed last time while Timeline Colliders was starting \""
            + (module ? "Timeline Clones" : "game hook " + hook) + "\"", next);
        Assert.Equal("\"" + part + "\"", Pref(folder, "TurnedOffAfterCrash"));
        Assert.Equal("0", Pref(folder, "CrashesWhileLoading"));
        Assert.Contains("[Function] Turn Everything Back On (next launch)", next);
        if (module)
        {
            Assert.DoesNotContain("[Page] Timeline Clones", next);
            Assert.DoesNotContain("[startup] hook", next);
        }
        else
        {
            Assert.Contains($"Hook \"{hook}\" is off", next);
            Assert.DoesNotContain("[startup] hook " + hook + "\n", next);
            Assert.Contains("Hook ready: ", next);
        }

        // An older version ran last: its crash history is dropped.
        var cfg = Path.Combine(folder, "UserData", "MelonPreferences.cfg");
        File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), "^LastVersion = .*$", "LastVersion = \"1.0.0\"", RegexOptions.Multiline));
        var updated = TestGame.Launch(folder, "--seconds", "9");
        Assert.Contains($"Updated to {Wiggles.IxvaVel.Version}: safe mode and crash history cleared.", updated);
        Assert.Contains(module ? "[Page] Timeline Clones" : "Hook ready: " + hook, updated);
        Assert.Equal("\"\"", Pref(folder, "TurnedOffAfterCrash"));
    }

    private static string Pref(string folder, string key) =>
        Regex.Match(File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg")),
            "^" + key + " = (.*)$", RegexOptions.Multiline).Groups[1].Value;
}

// Deferred game hooks: queued hooks go in one by one once the player has been in a level 8 s; a "when" hook waits for
// its condition; a hook with no target or one that throws costs only itself.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using Patches = Wiggles.Patches;
using Xunit;

namespace TimelineColliders.Tests;

/// <summary>
/// Tests the mod's deferred hook queue in two ways: across real launches, and inside a running
/// level with test hooks added through Patches.
/// </summary>
public class DeferredHookTests
{
    [Fact]
    public void QueuedHooksGoInOneEveryHalfSecondAfterEightSecondsInALevel()
    {
        var folder = TestGame.NewFolder();
        // At one hook per half second starting at 8 s, an 8.9 s launch fits hooks at 8.0 s and 8.5
        // s, which gives two ready lines.
        Assert.Equal(2, Regex.Matches(TestGame.Launch(folder, "--seconds", "8.9"), "Hook ready: ").Count);

        // A second launch on the same folder gets 20 s, long enough for every queued hook to
        // start.
        var output = TestGame.Launch(folder, "--seconds", "20");
        var started = Regex.Matches(output, @"\[startup\] hook (\S+)").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("clones-voice-sync", started);
        // The trailing newline stops an id from passing when it is only the prefix of a longer id.
        Assert.All(started, id => Assert.Contains("Hook ready: " + id + "\n", output));
        Assert.Contains("Timeline voices: jump limit widened", output);
        Assert.Contains("Timeline reference track: jump limit widened", output);
        Assert.DoesNotContain("PROBLEM", output);
        // Waits until a clone has dropped a gun.
        Assert.DoesNotContain("gun-fire", output);
    }

    /// <summary>
    /// Static state read by the test hooks: _wanted is the condition the when hook waits on.
    /// </summary>
    private static bool _wanted;
    /// <summary>
    /// Counts how many times the CountCall prefix has run.
    /// </summary>
    private static int _calls;

    /// <summary>
    /// Kept out of line so that a prefix patched onto Target actually runs when the test calls it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Target(int x) => x + 1;

    private static void CountCall() => _calls++;

    [Fact]
    public void HooksWithoutATargetOrThatThrowCostOnlyThemselvesAndWhenHooksWait()
    {
        var game = TestGame.Level();
        var target = AccessTools.Method(typeof(DeferredHookTests), nameof(Target));
        // This hook throws while it is being installed, and that failure must cost only this hook.
        Patches.Add("test-throws", h => throw new InvalidOperationException("no such code"));
        // A null target gives this hook nothing to patch.
        Patches.Prefix("test-missing-target", null, typeof(DeferredHookTests), nameof(CountCall));
        Patches.Prefix("test-when", target, typeof(DeferredHookTests), nameof(CountCall), () => _wanted);
        // Waits for the missing-target hook's turn, so the log checks below see the outcome of all
        // three test hooks.
        TestGame.Hooked("test-missing-target");
        Assert.Contains("Hook test-throws failed: no such code", TestGame.Log);
        Assert.Contains(BoneLib.StandIn.Menu.FindPage("Timeline Colliders/Problems").Elements,
            e => e.Name == "[Hooks] \"test-throws\" couldn't start (InvalidOperationException). That feature may not work; everything else is fine.");
        // A hook with a missing target is skipped quietly, without a problem line.
        Assert.DoesNotContain("[Hooks] \"test-missing-target\"", TestGame.Log);

        // Every hook the mod queued went into its target (the Scars "when" hook too: its setting is on).
        var targets = new[]
        {
            AccessTools.Method(typeof(RigmanagerRecorder), "Playback"), AccessTools.Method(typeof(RigmanagerRecorder), "UpdateVoiceSource"),
            AccessTools.Method(typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.SetMarrowRecorderAnchor)),
            AccessTools.Method(typeof(RigmanagerRecorder), nameof(RigmanagerRecorder.SetPositionalAnchor)),
            AccessTools.Method(typeof(WorldPlayer), "Update"), AccessTools.Method(typeof(StabSlash.StabPoint), "SpawnStab"),
            AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.Playback)),
            AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.SetAllCaptureAnchors)),
            AccessTools.Method(typeof(MarrowEntityRecorder), nameof(MarrowEntityRecorder.OnInitializedPlayback)),
            AccessTools.Method(typeof(ObjectRecorder), nameof(ObjectRecorder.CheckAndRunEvents)),
            AccessTools.Method(typeof(SimpleSpawnRecorder), nameof(SimpleSpawnRecorder.OnInitializedPlayback)),
            AccessTools.Method(typeof(SimpleSpawnRecorder), nameof(SimpleSpawnRecorder.AttemptModifyParticleSystem)),
            AccessTools.Method(typeof(ImpactProperties), "ReceiveAttack"),
        };
        game.Run(2f);
        // Harmony gives null patch info for an unpatched method; the empty array turns that case
        // into a failed Contains instead of an exception.
        Assert.All(targets, m => Assert.Contains("Timeline Colliders", Harmony.GetPatchInfo(m)?.Owners.ToArray() ?? new string[0]));
        Assert.DoesNotContain("Hook ready: test-when", TestGame.Log);
        // While _wanted is false the when hook stays out, so Target runs unpatched and CountCall
        // has not run.
        Assert.Equal(8, Target(7));
        Assert.Equal(0, _calls);
        _wanted = true;
        // Once _wanted is true, 0.6 s is enough for the when hook to go in. A single call to
        // Target then runs CountCall once and still returns 8, because a void prefix lets the
        // original method run.
        game.Run(0.6f);
        Assert.Contains("Hook ready: test-when", TestGame.Log);
        Assert.Equal(8, Target(7));
        Assert.Equal(1, _calls);
    }
}

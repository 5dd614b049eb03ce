// Issue 11: blood, gore, groans and cars recorded into Timeline takes, saved, loaded and replayed; replay audio in step.
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using TimelineClones;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TimelineColliders.Tests;

/// <summary>
/// Each test records into a take, or plays one back, and samples WorldPlayer.playHead frame by
/// frame against droplet counts, gore state, groan sources and car transforms.
/// </summary>
public class RecordedTakeTests
{
    [Fact]
    public void BloodCutAndGroanOnACloneAreSavedLoadedAndFireAgainAtTheirTimes()
    {
        var game = TestGame.Level();
        // A 2.5 s take keeps the clone playing through the 2 s recording that follows.
        var body = TestGame.RecordAndPlay(2.5f, _ => { });
        // Only the id is kept. The clone is looked up again by id before the shot and on every
        // playback frame.
        ushort clone = body.RecorderId;

        // Record over the playing take and shoot its clone in the head at 1 s.
        TestGame.Press("Timeline", "Record");
        RunTo(game, 1f);
        // The playhead just before the shot is the time that the replayed blood, cut and groan are
        // measured against.
        float shotAt = WorldPlayer.playHead;
        Shoot(TestGame.Bodies().Single(b => b.RecorderId == clone).HeadBone.position);
        RunTo(game, 2f);
        TestGame.Press("Timeline", "Stop");
        TestGame.Press("Timeline", "Save");

        // A new level drops the live scene, so what plays next comes only from the loaded take.
        game = TestGame.Level();
        TestGame.Press("Timeline", "Load");
        // The shot's drag (the clone went down), blood, cut and groan, read back under their registry ids.
        Assert.Equal(new byte[] { 234, 238, 242, 243 },
            WorldPlayer.Instance.Take.Select(r => r.SerializeableID).Where(id => id > 200).OrderBy(id => id));
        TestGame.Press("Timeline", "Play");
        // −1 means not seen yet; each holds the playhead of the first frame its effect appeared.
        float blood = -1f, cut = -1f, groan = -1f;
        int drops = Drops();
        while (WorldPlayer.playHead < 2f)
        {
            game.Frame();
            var b = ClonesMod.BodyOf(clone);
            // Compares against the previous frame's count (updated at the loop's end), so any rise
            // counts as blood.
            if (blood < 0f && Drops() > drops) blood = WorldPlayer.playHead;
            if (cut < 0f && b != null && CloneGore.IsCut(b, CloneGore.Head)) cut = WorldPlayer.playHead;
            // Any playing source named IxvaVel_Groan counts.
            if (groan < 0f && Object.FindObjectsOfType<AudioSource>().Any(s => s.name == "IxvaVel_Groan" && s.isPlaying))
                groan = WorldPlayer.playHead;
            drops = Drops();
        }
        // For a shot at 1.00 s, effects between 0.98 and 1.05 s pass.
        Assert.InRange(blood, shotAt - 0.02f, shotAt + 0.05f);
        Assert.InRange(cut, shotAt - 0.02f, shotAt + 0.05f);
        Assert.InRange(groan, shotAt - 0.02f, shotAt + 0.05f);
    }

    [Fact]
    public void ACarWithoutAnEntityDrivenWhileRecordingPlaysBack()
    {
        var game = TestGame.Level();
        var (car, wheel, seat) = Car("Test Car");
        var start = car.transform.position;
        // The seat is set before recording, so the drive is seen from t = 0.
        game.Rig.activeSeat = seat;
        TestGame.RecordAndPlay(2f, t =>
        {
            // The car moves 2 m/s along x. Its seat is cleared at 1.9 s, so the take sees the
            // drive end.
            car.transform.position = start + new Vector3(2f * t, 0f, 0f);
            game.Rig.activeSeat = t < 1.9f ? seat : null;
        });
        Assert.Contains(WorldPlayer.Instance.Take, r => r is CarRecorder);

        RunTo(game, 1f);
        // At playhead 1 the car should be about 2 m along x, within 0.1 m.
        Assert.True(Mathf.Abs(car.transform.position.x - (start.x + 2f * WorldPlayer.playHead)) < 0.1f);
        // During replay the car and its wheel are kinematic.
        Assert.True(car.GetComponent<Rigidbody>().isKinematic && wheel.GetComponent<Rigidbody>().isKinematic);
        TestGame.Press("Timeline", "Stop");
        // Stop releases both bodies.
        Assert.False(car.GetComponent<Rigidbody>().isKinematic || wheel.GetComponent<Rigidbody>().isKinematic);
        Assert.True((car.transform.position - start).magnitude < 0.1f, "the car goes back to where the take began");
    }

    [Fact]
    public void ACarMissingFromTheLevelIsLoadedFromItsCrate()
    {
        var game = TestGame.Level();
        const string barcode = "Test.Cars.Spawnable.Buggy";
        var (car, _, seat) = Car("Buggy");
        // The crate is registered with no prefab while recording; the barcode is what the take
        // keeps.
        car.AddComponent<Il2CppSLZ.Marrow.Pool.Poolee>().SpawnableCrate = Il2CppSLZ.StandIn.Warehouse.AddSpawnable(barcode, null);
        var start = car.transform.position;
        game.Rig.activeSeat = seat;
        TestGame.RecordAndPlay(2f, t =>
        {
            car.transform.position = start + new Vector3(0f, 0f, 2f * t);
            game.Rig.activeSeat = t < 1.9f ? seat : null;
        });
        TestGame.Press("Timeline", "Save");

        game = TestGame.Level();
        // The fresh level has no Buggy, only a prefab under the same barcode, parked 50 m below.
        var prefab = Car("Buggy Prefab").car;
        prefab.transform.position = new Vector3(0f, -50f, 0f);
        Il2CppSLZ.StandIn.Warehouse.AddSpawnable(barcode, prefab);
        TestGame.Press("Timeline", "Load");
        TestGame.Press("Timeline", "Play");
        RunTo(game, 1f);
        // Single demands exactly one spawned copy, found by its name prefix and excluding the
        // prefab itself.
        var copy = Object.FindObjectsOfType<Rigidbody>().Select(r => r.gameObject)
            .Single(g => g.name.StartsWith("Buggy Prefab") && g != prefab);
        Assert.True(Mathf.Abs(copy.transform.position.z - (start.z + 2f * WorldPlayer.playHead)) < 0.1f);
        Assert.True(copy.GetComponent<Rigidbody>().isKinematic && copy.transform.Find("Wheel").GetComponent<Rigidbody>().isKinematic);
        TestGame.Press("Timeline", "Stop");
        // One frame so the removal has run before the check; == null uses Unity's destroyed-object
        // comparison.
        game.Frame();
        Assert.True(copy == null, "the copy goes when the replay stops");
    }

    [Fact]
    public void ReplayedVoiceAndTrackRideOutSmallDriftsAndJumpBackFromLargeOnes()
    {
        var game = TestGame.Level();
        TestGame.Hooked();
        var track = new GameObject("Test Track").AddComponent<AudioSource>();
        // A 20 s mono clip: 8000 samples a second for 20 seconds.
        track.clip = AudioClip.Create("Test Track", 8000 * 20, 1, 8000, false);
        // WorldPlayer.Instance outlives the test, so the finally clears the track again.
        WorldPlayer.Instance.referenceTrack = track;
        try
        {
            var voice = TestGame.RecordAndPlay(4f, _ => { }).HeadBone.GetComponent<AudioSource>();
            RunTo(game, 1f);
            // A 0.2 s lead is ridden out: both stay about 0.2 ahead, and the voice's pitch drops
            // to 0.97 to close the gap.
            voice.time = track.time = WorldPlayer.playHead + 0.2f;
            game.Frame();
            Assert.InRange(voice.time - WorldPlayer.playHead, 0.18f, 0.22f);
            Assert.InRange(track.time - WorldPlayer.playHead, 0.18f, 0.22f);
            Assert.Equal(0.97f, voice.pitch, 3);

            // A 0.5 s lead is too large, so both jump back onto the playhead and the pitch returns
            // to 1.
            voice.time = track.time = WorldPlayer.playHead + 0.5f;
            game.Frame();
            Assert.InRange(voice.time - WorldPlayer.playHead, -0.02f, 0.02f);
            Assert.InRange(track.time - WorldPlayer.playHead, -0.02f, 0.02f);
            Assert.Equal(1f, voice.pitch, 3);
        }
        finally { WorldPlayer.Instance.referenceTrack = null; }
    }

    [Fact]
    public void TheVoiceIsNudgedFromSixHundredthsOfDriftAndLetGoUnderTwoHundredths()
    {
        var game = TestGame.Level();
        TestGame.Hooked();
        var voice = TestGame.RecordAndPlay(4f, _ => { }).HeadBone.GetComponent<AudioSource>();
        RunTo(game, 0.5f);
        // Traced in order: −0.05 is under 0.06, so pitch 1. −0.07 is behind by over 0.06, so pitch
        // rises to 1.03. −0.03 is still over 0.02, so the nudge holds. −0.01 lets go to 1. +0.1
        // ahead slows the voice to 0.97.
        foreach (var (drift, pitch) in new[] { (-0.05f, 1f), (-0.07f, 1.03f), (-0.03f, 1.03f), (-0.01f, 1f), (0.1f, 0.97f) })
        {
            voice.time = WorldPlayer.playHead + drift;
            game.Frame();
            Assert.True(Mathf.Abs(voice.pitch - pitch) < 0.001f, $"drift {drift}: pitch {voice.pitch}, expected {pitch}");
        }
    }

    [Fact]
    public void BloodHitsMergeOnlyWhenCloseInTimeAndPlace()
    {
        var game = TestGame.Level();
        var p = new Vector3(0f, 1.2f, 3f);
        TestGame.Press("Timeline", "Record");
        RunTo(game, 0.5f);
        Bleed(p);
        game.Frame(); game.Frame();
        Bleed(p + new Vector3(0.02f, 0f, 0f));      // 0.03 s and 2 cm on: merged into the first
        RunTo(game, 0.7f);
        Bleed(p);                                   // 0.2 s on: a hit of its own
        game.Frame(); game.Frame();
        Bleed(p + new Vector3(0.1f, 0f, 0f));       // 0.03 s but 10 cm on: a hit of its own
        RunTo(game, 1f);
        TestGame.Press("Timeline", "Stop");
        game.Run(1.5f);

        TestGame.Press("Timeline", "Play");
        var bursts = new List<int>();
        int drops = Drops();
        // Stops before the 1 s end of the take.
        while (WorldPlayer.playHead < 0.95f)
        {
            game.Frame();
            // A burst is the rise in droplets during one frame.
            if (Drops() > drops) bursts.Add(Drops() - drops);
            drops = Drops();
        }
        Assert.Equal(new[] { 33, 22, 22 }, bursts);  // 22 drops per unit: 1 + 1/2, then 1 and 1
    }

    [Fact]
    public void ASeekFiresNoBloodOrGroanItPasses()
    {
        var game = TestGame.Level();
        var p = new Vector3(0f, 1.5f, 3f);
        var head = new GameObject("Groaning Head") { transform = { position = p } }.transform;
        TestGame.Press("Timeline", "Record");
        RunTo(game, 1f);
        Bleed(p);
        GoreAudio.Groan(head, 1.1f);
        RunTo(game, 3f);
        TestGame.Press("Timeline", "Stop");
        game.Run(2f);

        TestGame.Press("Timeline", "Play");
        game.Frame();
        int drops = Drops();
        // The seek jumps from near 0 over the 1 s hit and groan; nothing should fire for them.
        WorldPlayer.Instance.Seek(2f);
        RunTo(game, 2.5f);
        Assert.Equal(drops, Drops());
        Assert.False(Groaning());

        // Seeking back to 0.5 s and playing forward through 1 s fires both again.
        WorldPlayer.Instance.Seek(0.5f);
        RunTo(game, 1.2f);
        Assert.True(Drops() > drops, "played through again, the hit bleeds");
        Assert.True(Groaning(), "played through again, the groan sounds");
    }

    [Fact]
    public void ARecordedCutComesBackOnASecondPlayAfterStopAndGoesWhenTheTakeGoesBackBeforeIt()
    {
        var game = TestGame.Level();
        ushort clone = TestGame.RecordAndPlay(2.5f, _ => { }).RecorderId;
        TestGame.Press("Timeline", "Record");
        RunTo(game, 0.8f);
        Shoot(ClonesMod.BodyOf(clone).HeadBone.position);
        RunTo(game, 1.5f);
        TestGame.Press("Timeline", "Stop");
        TestGame.Press("Timeline", "Play");
        RunTo(game, 1.2f);
        Assert.True(CloneGore.IsCut(ClonesMod.BodyOf(clone), CloneGore.Head));

        TestGame.Press("Timeline", "Stop");
        TestGame.Press("Timeline", "Play");
        RunTo(game, 1.2f);
        // Fetched again, since the second Play is checked on whatever body now has this id.
        var body = ClonesMod.BodyOf(clone);
        Assert.True(CloneGore.IsCut(body, CloneGore.Head), "the second Play cuts the head again");

        // 0.3 s is before the 0.8 s shot, so the cut is undone.
        WorldPlayer.Instance.Seek(0.3f);
        game.Frame();
        Assert.False(CloneGore.IsCut(body, CloneGore.Head));
    }

    /// <summary>
    /// One unit of blood; the blood-merge test counts 22 droplets per unit.
    /// </summary>
    private static void Bleed(Vector3 at) => BloodFx.Hit(at, Vector3.forward, -Vector3.forward, 1f);

    /// <summary>
    /// Only free-standing groan sources count; the parent check leaves out sources attached to
    /// other objects.
    /// </summary>
    private static bool Groaning() =>
        Object.FindObjectsOfType<AudioSource>().Any(s => s.name == "IxvaVel_Groan" && s.transform.parent == null && s.isPlaying);

    private static (GameObject car, GameObject wheel, Il2CppSLZ.Marrow.Seat seat) Car(string name)
    {
        var car = new GameObject(name);
        car.transform.position = new Vector3(4f, 0.5f, 6f);
        car.AddComponent<Rigidbody>().mass = 300f;
        car.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 3f);
        var wheel = new GameObject("Wheel");
        // The wheel is parented with its local transform kept, then placed and jointed to the
        // car's body.
        wheel.transform.SetParent(car.transform, false);
        wheel.transform.localPosition = new Vector3(0.8f, -0.3f, 1f);
        wheel.AddComponent<Rigidbody>().mass = 20f;
        wheel.AddComponent<FixedJoint>().connectedBody = car.GetComponent<Rigidbody>();
        var seat = new GameObject("Seat");
        seat.transform.SetParent(car.transform, false);
        return (car, wheel, seat.AddComponent<Il2CppSLZ.Marrow.Seat>());
    }

    /// <summary>
    /// Steps whole frames until the playhead reaches the given time, so it can stop a frame past
    /// it.
    /// </summary>
    private static void RunTo(Launcher game, float head)
    {
        while (WorldPlayer.playHead < head) game.Frame();
    }

    private static void Shoot(Vector3 target)
    {
        var go = new GameObject("Test Gun");
        // The gun stands 1.5 m along +x from the target and faces it; it is destroyed right after
        // its one shot.
        go.transform.position = target + new Vector3(1.5f, 0f, 0f);
        go.transform.rotation = Quaternion.LookRotation(target - go.transform.position);
        var gun = go.AddComponent<Il2CppSLZ.Marrow.Gun>();
        gun.firePointTransform = go.transform;
        gun.Fire();
        Object.Destroy(go);
    }

    private static int Drops()
    {
        var go = GameObject.Find("TimelineClones_Blood/Droplets");
        // With no Droplets system yet the count is 0.
        return go != null ? go.GetComponent<ParticleSystem>().particleCount : 0;
    }
}

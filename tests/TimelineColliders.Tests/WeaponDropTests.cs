/*
 * Each test starts from Ready, which loads a fresh level in the shared launch and waits for every
 * deferred hook. It records a take through TestGame.RecordAndPlay, then finds the played-back copy
 * of an object through the GunRecorder, ATVRecorder or RigmanagerRecorder in WorldPlayer's
 * playbackRecorders. A clone is downed by a throwaway player gun, frames run to a playhead with
 * RunTo, and rewinds use Seek followed by frames. The helpers at the end build the guns, ATV parts
 * and spawnable crates that the recordings pick up.
 */
using System;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.StandIn;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using TimelineClones;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TimelineColliders.Tests;

/// <summary>Downed clones drop their weapons and get them back on rewind; dropped guns stay silent; fingers relax;
/// replayed casings fall; a dead clone's voice is muted.</summary>
public class WeaponDropTests
{
    [Fact]
    public void DownedCloneDropsItsGunWhichStaysSilentAndRewindGivesItBack()
    {
        var game = Ready();
        var hand = game.Rig.physicsRig.rightHand;
        var gun = Hold(MakeGun("Pistol"), hand);
        var finger = game.Rig.avatar.animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
        // The player's finger is bent while recording, so the clone replays a curled finger whose
        // relaxing can be measured later.
        finger.localRotation = Quaternion.Euler(0f, 0f, -70f);
        // The gun fires once at 0.5 s and once at 2 s of the take. The clone is killed between
        // these, so the 2 s shot must never replay.
        var body = TestGame.RecordAndPlay(3f, t => { if (Crossed(t, 0.5f) || Crossed(t, 2f)) gun.Fire(); });
        // Letting go and straightening the finger keeps the live player's pose out of the
        // playback.
        hand.m_CurrentAttachedGO = null;
        finger.localRotation = Quaternion.identity;

        // There is only one gun in the take, so there is a single GunRecorder, and its
        // playbackObject is the clone's copy.
        var copy = WorldPlayer.Instance.playbackRecorders.OfType<GunRecorder>().Single().playbackObject.GetComponent<Gun>();
        var rb = copy.GetComponent<Rigidbody>();
        // Baseline before playback reaches either recorded shot; later counts are relative to it.
        int shots = copy.shotsFired;
        RunTo(game, 1f);
        Assert.Equal(shots + 1, copy.shotsFired);
        Assert.True(copy.transform.IsChildOf(body.RightHand), "the clone holds its gun");
        var cloneFinger = body.Anim.GetBoneTransform(HumanBodyBones.RightIndexProximal);
        // Measured at 1 s while the clone is alive and holding; after death the angle must fall
        // below half of this.
        float curled = Quaternion.Angle(cloneFinger.localRotation, Quaternion.identity);

        ShootHead(body);
        Assert.True(body.Dead && body.GunsDown);
        // No parent means the copy has left the clone's hand; non-kinematic means physics now lets
        // it fall.
        Assert.Null(copy.transform.parent);
        Assert.False(rb.isKinematic);
        RunTo(game, 2.3f);
        // Still only the 0.5 s shot: the dead clone's replayed 2 s shot did not fire.
        Assert.Equal(shots + 1, copy.shotsFired);
        Assert.True(copy.transform.position.y < 0.3f, "the dropped gun falls to the floor");
        Assert.True(Quaternion.Angle(cloneFinger.localRotation, Quaternion.identity) < curled / 2f, "the fingers relax");
        // The gun-fire hook must be ready before a direct Fire on the dropped copy is checked to
        // do nothing.
        TestGame.Hooked("gun-fire");
        copy.Fire();
        Assert.Equal(shots + 1, copy.shotsFired);

        // 0.2 s is before both the 0.5 s shot and the death at about 1 s.
        WorldPlayer.Instance.Seek(0.2f);
        game.Run(0.1f);
        Assert.False(body.GunsDown);
        Assert.True(copy.transform.IsChildOf(body.RightHand), "rewinding before the death gives the gun back");
        Assert.True(rb.isKinematic);
        RunTo(game, 0.6f);
        // The 0.5 s shot replays again after the rewind, bringing the count to two above the
        // baseline.
        Assert.Equal(shots + 2, copy.shotsFired);
    }

    [Fact]
    public void AGunHeldByAnotherCloneIsNotDropped()
    {
        var game = Ready();
        var rig = game.Rig;
        var mine = Hold(MakeGun("Pistol A"), rig.physicsRig.rightHand);
        TestGame.RecordAndPlay(1.5f, _ => { });
        // The first gun is released so the second recording does not carry it.
        rig.physicsRig.rightHand.m_CurrentAttachedGO = null;
        // A second clone recorded over the take, standing so its left hand is by the first clone's right hand.
        rig.transform.position = new Vector3(1.6f, 0f, 0f);
        // A second take recorded while the first one plays, with a gun in the left hand instead.
        var theirs = Hold(MakeGun("Pistol B"), rig.physicsRig.leftHand);
        TestGame.Press("Timeline", "Record");
        while (WorldPlayer.playHead < 1.5f) game.Frame();
        TestGame.Press("Timeline", "Stop");
        rig.physicsRig.leftHand.m_CurrentAttachedGO = null;
        rig.transform.position = new Vector3(0f, 0f, -3f);
        TestGame.Press("Timeline", "Play");
        for (int i = 0; i < 60 && TestGame.Bodies().Count < 2; i++) game.Frame();
        // Sorting by hips x puts the first clone (near x 0) at index 0 and the second (near x 1.6)
        // at index 1.
        var bodies = TestGame.Bodies().OrderBy(b => b.HipsBone.position.x).ToList();
        Assert.Equal(2, bodies.Count);
        // Picks the copy whose recorder tracks that exact live gun, since two GunRecorders exist
        // now.
        GameObject CopyOf(GameObject gun) =>
            WorldPlayer.Instance.playbackRecorders.OfType<GunRecorder>().Single(r => r.targetObject == gun).playbackObject;
        GameObject a = CopyOf(mine.gameObject), b = CopyOf(theirs.gameObject);
        Assert.True(b.transform.IsChildOf(bodies[1].LeftHand));
        // The second clone's gun is placed within 0.35 m of the first clone's right hand, yet only
        // the first clone's own gun may be dropped.
        Assert.True(Vector3.Distance(b.transform.position, bodies[0].RightHand.position) < 0.35f);

        ShootHead(bodies[0]);
        game.Run(0.5f);
        Assert.True(CloneGuns.WasDropped(a));
        Assert.False(CloneGuns.WasDropped(b));
        Assert.True(b.transform.IsChildOf(bodies[1].LeftHand), "the other clone keeps its gun");
        Assert.True(b.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void AnAtvIsNeverDropped()
    {
        var game = Ready();
        var atv = new GameObject("ATV");
        atv.AddComponent<MarrowEntity>();
        atv.AddComponent<Atv>();
        // Kinematic, so the later check shows that the copy is still kinematic after the rider
        // dies.
        atv.AddComponent<Rigidbody>().isKinematic = true;
        atv.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.6f, 2f);
        atv.transform.position = new Vector3(0f, 0.5f, 0f);
        // The handlebar is in the rider's hands.
        var bar = new GameObject("Handlebar");
        bar.transform.SetParent(atv.transform, false);
        bar.transform.localPosition = new Vector3(0f, 0.8f, 0.2f);
        bar.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.1f, 0.1f);
        var seat = new GameObject("Seat").AddComponent<Seat>();
        seat.transform.SetParent(atv.transform, false);
        // The active seat makes the recording see the player riding.
        game.Rig.activeSeat = seat;
        var body = TestGame.RecordAndPlay(2f, _ => { });
        game.Rig.activeSeat = null;
        var copy = WorldPlayer.Instance.playbackRecorders.OfType<ATVRecorder>().Single().playbackObject;
        var hand = body.RightHand.position;
        // The handlebar is close enough to the hand for the test to show reach alone does not get
        // the ATV dropped.
        Assert.True(Vector3.Distance(copy.transform.Find("Handlebar").GetComponent<Collider>().bounds.ClosestPoint(hand), hand) < 0.35f,
            "the handlebar is within a hand's reach");

        ShootHead(body);
        game.Run(0.5f);
        // The clone counts as having its guns down, but the ATV copy is neither dropped nor made
        // dynamic.
        Assert.True(body.GunsDown);
        Assert.False(CloneGuns.WasDropped(copy));
        Assert.True(copy.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void ReplayedCasingsFallWhileOtherSpawnsStay()
    {
        var game = Ready();
        var casing = Spawnable("SLZ.Ammo.Casing9mm");
        var barrel = Spawnable("SLZ.Props.Barrel");
        GameObject[] made = null;
        TestGame.RecordAndPlay(1.5f, t =>
        {
            // Both objects are spawned on the single frame the playhead crosses 0.3 s.
            if (Crossed(t, 0.3f)) made = new[] { Spawn(casing, new Vector3(1.5f, 1.2f, 1f)), Spawn(barrel, new Vector3(-1.5f, 1.2f, 1f)) };
        });
        // The live originals are removed, so the only Poolee objects left for each crate are the
        // replayed ones.
        foreach (var go in made) Object.Destroy(go);
        RunTo(game, 1.3f);
        GameObject Replayed(string crate) => Object.FindObjectsOfType<Poolee>()
            .Single(p => p.SpawnableCrate.Barcode.ID == crate).gameObject;
        var c = Replayed("SLZ.Ammo.Casing9mm");
        var b = Replayed("SLZ.Props.Barrel");
        Assert.True(c.transform.position.y < 0.2f, $"the casing fell to the floor (y {c.transform.position.y})");
        Assert.False(c.GetComponent<Rigidbody>().isKinematic);
        // The barrel stays where it was spawned and kinematic; only the casing falls.
        Assert.Equal(1.2f, b.transform.position.y, 3);
        Assert.True(b.GetComponent<Rigidbody>().isKinematic);
    }

    [Fact]
    public void VoiceMuteFollowsDeathAndRewind()
    {
        var game = Ready();
        var body = TestGame.RecordAndPlay(3f);
        var rec = WorldPlayer.Instance.playbackRecorders.OfType<RigmanagerRecorder>().Single();
        // voiceSource is private on RigmanagerRecorder and is read through reflection.
        var voice = (AudioSource)typeof(RigmanagerRecorder).GetField("voiceSource", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(rec);
        RunTo(game, 1f);
        // Shot down but alive, the clone is not dead yet and keeps its voice.
        using (TestGame.Setting("Shot Reactions", "Injuries", true))
        using (TestGame.Setting("Shot Reactions", "Shots To Injure", 1f))
        {
            Shoot(body, body.ChestBone);
            game.Frame();
            Assert.True(body.GunsDown);
            Assert.False(voice.mute);
        }
        // A head shot then kills it outright.
        Shoot(body, body.HeadBone);
        game.Frame();
        Assert.True(voice.mute, "a dead clone's voice is muted");
        WorldPlayer.Instance.Seek(0.2f);
        game.Run(0.1f);
        Assert.False(voice.mute, "rewinding before the death gives the voice back");
    }

    // ---- helpers ----

    /// <summary>A fresh level once the mod's deferred hooks are all in.</summary>
    private static Game.Launcher Ready()
    {
        var game = TestGame.Level();
        TestGame.Hooked();
        return game;
    }

    /// <summary>
    /// True only on the first frame at or past the mark: the previous frame's time, t minus one
    /// frame, was still below it. This makes each recorded action happen once.
    /// </summary>
    private static bool Crossed(float t, float at) => t >= at && t - Game.Launcher.FrameSeconds < at;

    private static void RunTo(Game.Launcher game, float playHead)
    {
        // Capped at 600 frames so a playhead that never reaches the target still ends the loop.
        for (int i = 0; i < 600 && WorldPlayer.playHead < playHead; i++) game.Frame();
    }

    private static Gun MakeGun(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<MarrowEntity>();
        // A Rigidbody is added, so the dropped-gun check can see whether the copy's body turns
        // dynamic.
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.12f, 0.2f);
        var gun = go.AddComponent<Gun>();
        var fp = new GameObject("FirePoint");
        fp.transform.SetParent(go.transform, false);
        // The fire point sits 0.12 m forward, past the box's front face at 0.1 m, so shots start
        // outside the gun's own collider.
        fp.transform.localPosition = new Vector3(0f, 0f, 0.12f);
        gun.firePointTransform = fp.transform;
        return gun;
    }

    private static Gun Hold(Gun gun, Hand hand)
    {
        gun.transform.SetParent(hand.transform, false);
        // Parenting alone is not enough; the hand must also report the gun as attached.
        hand.m_CurrentAttachedGO = gun.gameObject;
        return gun;
    }

    private static void ShootHead(CloneBody body) => Shoot(body, body.HeadBone);

    /// <summary>The player's gun, 1.5 m behind the bone, fired at it.</summary>
    private static void Shoot(CloneBody body, Transform bone)
    {
        var shooter = MakeGun("Player Gun");
        // The gun is placed 1.5 m back along the avatar's forward axis and aimed at the bone.
        shooter.transform.position = bone.position - body.Avatar.transform.forward * 1.5f;
        shooter.transform.rotation = Quaternion.LookRotation(bone.position - shooter.transform.position);
        shooter.Fire();
        // Destroyed at once, so it leaves nothing behind in the scene.
        Object.DestroyImmediate(shooter.gameObject);
    }

    /// <summary>A crate whose object (kinematic, at rest) is installed in the warehouse.</summary>
    private static GameObject Spawnable(string barcode)
    {
        // The prefab is named after the last part of the barcode; being kinematic makes any later
        // fall depend on the mod, not on the prefab.
        var prefab = new GameObject(barcode.Split('.').Last());
        prefab.AddComponent<Rigidbody>().isKinematic = true;
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.05f, 0.05f);
        prefab.AddComponent<Poolee>().SpawnableCrate = Warehouse.AddSpawnable(barcode, prefab);
        // The prefab is kept inactive so only instances activated by Spawn take part in the scene.
        prefab.SetActive(false);
        return prefab;
    }

    private static GameObject Spawn(GameObject prefab, Vector3 at)
    {
        var go = Object.Instantiate(prefab);
        go.transform.position = at;
        go.SetActive(true);
        return go;
    }
}

// Issue 6: shooting played clones (zones, Shots To Kill, death, fly back, injuries), blood, and clones that shoot back.
using System;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Timeline.WorldRecording;
using TimelineClones;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TimelineColliders.Tests;

public class ShootingTests
{
    /// <summary>A gun at <paramref name="from"/> aimed at <paramref name="target"/>: its fire point at the back, its
    /// own collider (the barrel) in front of the fire point, so every shot starts by crossing it.</summary>
    private static Gun MakeGun(Vector3 from, Vector3 target)
    {
        var go = new GameObject("Test Gun");
        go.AddComponent<MarrowEntity>();
        var gun = go.AddComponent<Gun>();
        var point = new GameObject("FirePoint");
        point.transform.SetParent(go.transform, false);
        gun.firePointTransform = point.transform;
        var barrel = go.AddComponent<BoxCollider>();
        barrel.center = new Vector3(0f, 0f, 0.15f);
        barrel.size = new Vector3(0.04f, 0.04f, 0.2f);
        go.transform.SetPositionAndRotation(from, Quaternion.LookRotation(target - from));
        return gun;
    }

    /// <summary>The clone's hitbox on the bone of that zone.</summary>
    private static CloneHitbox Box(CloneBody body, string zone) => body.Boxes.First(b => b.Bone == zone switch
    {
        "head" => body.HeadBone,
        "body" => body.ChestBone,
        _ => body.Anim.GetBoneTransform(HumanBodyBones.LeftUpperArm),
    });

    /// <summary>The player fires a gun held in the right hand at <paramref name="target"/> from <paramref name="from"/>.</summary>
    private static Gun Fire(Vector3 from, Vector3 target)
    {
        var gun = MakeGun(from, target);
        TestGame.Shared.Rig.physicsRig.rightHand.m_CurrentAttachedGO = gun.gameObject;
        gun.Fire();
        return gun;
    }

    /// <summary>The player fires from 2 m in front of the box (on the clone's +z side) straight at it; a frame runs.</summary>
    internal static void ShootAt(CloneHitbox box)
    {
        Vector3 at = box.transform.position;
        UnityEngine.Object.Destroy(Fire(at + Vector3.forward * 2f, at).gameObject);
        TestGame.Shared.Frame();
    }

    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    private static Rigidbody HipsBody(CloneBody body) => body.HipsBone.GetComponent<Rigidbody>();

    [Theory]
    [InlineData("head", 1)]
    [InlineData("body", 3)]
    [InlineData("limb", 6)]
    public void ShotsTakeTheZonesShareAndTheLastOneKills(string zone, int shotsToKill)
    {
        TestGame.Level();
        using var gore = TestGame.Setting("Gore", "Gore", false);
        using var injuries = TestGame.Setting("Shot Reactions", "Injuries", false);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var box = Box(body, zone);
        int oneShots = AudioShots.Count;
        for (int i = 1; i < shotsToKill; i++)
        {
            ShootAt(box);
            Assert.False(body.Dead);
            Assert.Equal(100f - i * (100f / shotsToKill + 0.01f), body.Hp, 3);
            Assert.True(body.Anim.enabled && box.Rb.isKinematic, "a living clone stays animated");
        }
        var log = TestGame.Log.Length;
        ShootAt(box);
        Assert.True(body.Dead);
        Assert.Equal(0f, body.Hp);
        Assert.False(body.Anim.enabled, "the animator is off");
        Assert.False(HipsBody(body).isKinematic, "the ragdoll's bodies are dynamic");
        Assert.NotNull(body.ChestBone.GetComponent<ConfigurableJoint>());
        Assert.Same(HipsBody(body), body.ChestBone.GetComponent<ConfigurableJoint>().connectedBody);
        var groan = body.HeadBone.GetComponentsInChildren<AudioSource>().Single(a => a.name == "IxvaVel_Groan");
        Assert.True(groan.isPlaying && groan.clip.length > 0.1f, "the dying clone groans");
        ShootAt(box);
        Assert.Equal(1, Count(TestGame.Log[log..], $"Clone {body.RecorderId} went down"));
        Assert.Equal(shotsToKill + 1, AudioShots.All.Skip(oneShots).Count(s => s.Clip.name.StartsWith("IxvaVel_Gore_hit")));
    }

    [Fact]
    public void TheNearestSolidThingDecidesTheShot()
    {
        TestGame.Level();
        using var gore = TestGame.Setting("Gore", "Gore", false);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var head = Box(body, "head");
        var wall = new GameObject("Wall") { transform = { position = head.transform.position + Vector3.forward * 0.6f } };
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.1f);
        ShootAt(head);
        Assert.Equal(100f, body.Hp);
        // Behind the clone the wall is farther than the head; the gun's own barrel (before its fire point) never counts.
        wall.transform.position = head.transform.position - Vector3.forward * 0.6f;
        ShootAt(head);
        Assert.True(body.Dead, "the clone before the wall takes the shot");
    }

    [Fact]
    public void InjuredClonesGoDownAndWritheForThePainTime()
    {
        var game = TestGame.Level();
        using var gore = TestGame.Setting("Gore", "Gore", false);
        using var pain = TestGame.Setting("Shot Reactions", "Pain Lasts (seconds)", 5f);
        using var strength = TestGame.Setting("Shot Reactions", "Pain Strength (x)", 2f);
        // Long enough not to loop: rewinding past its fall gets a clone up again.
        var body = TestGame.RecordAndPlay(7f, _ => { });
        var box = Box(body, "limb");
        ShootAt(box);
        Assert.False(body.Dead);
        ShootAt(box);
        // The second of Shots To Injure (2) puts it down, alive enough to writhe.
        Assert.True(body.Dead && CloneWrithe.Is(body));
        Assert.Equal(100f - 2 * (100f / 6 + 0.01f), body.Hp, 3);
        Assert.False(HipsBody(body).isKinematic);
        var knee = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg).GetComponent<ConfigurableJoint>();
        float mass = knee.GetComponent<Rigidbody>().mass;
        Assert.Equal(45f * mass * 2f, knee.slerpDrive.positionSpring, 3);
        var groans = new System.Collections.Generic.HashSet<int>();
        bool curled = false;
        for (float t = 0f; t < 3f; t += 1f / 60f)
        {
            game.Frame();
            curled |= knee.targetRotation != Quaternion.identity;
            foreach (var a in body.HeadBone.GetComponentsInChildren<AudioSource>())
                if (a.name == "IxvaVel_Groan" && a.isPlaying) groans.Add(a.GetInstanceID());
        }
        Assert.True(curled, "the joints are driven toward the curl");
        Assert.True(HipsBody(body).angularVelocity.sqrMagnitude > 0f, "the body rolls");
        Assert.True(groans.Count >= 2, $"it groans while down ({groans.Count})");
        game.Run(2.5f);
        // Pain over: it goes limp with no life left.
        Assert.False(CloneWrithe.Is(body));
        Assert.Equal(0f, body.Hp);
        Assert.Equal(Quaternion.identity, knee.targetRotation);
    }

    [Fact]
    public void AShotDeadRunningCloneFliesBackAndOn()
    {
        TestGame.Level();
        using var gore = TestGame.Setting("Gore", "Gore", false);
        using var back = TestGame.Setting("Shot Reactions", "Fly Back When Shot", true);
        using var speed = TestGame.Setting("Shot Reactions", "Fly Back Speed (m/s)", 8f);
        using var on = TestGame.Setting("Shot Reactions", "Fly On When Running", true);
        using var boost = TestGame.Setting("Shot Reactions", "Running Boost (x)", 2f);
        var body = TestGame.RecordAndPlay(3f);
        TestGame.Shared.Run(1f);
        Assert.True(body.Velocity.z > 0.9f && body.Velocity.z < 1.1f, $"the replayed walk is measured ({body.Velocity})");
        Vector3 run = Vector3.ProjectOnPlane(body.Velocity, Vector3.up) * 2f;
        Vector3 head = Box(body, "head").transform.position;
        // From the clone's right side, slightly from above.
        Fire(head + new Vector3(2f, 0.5f, 0f), head);
        Assert.True(body.Dead);
        Vector3 expected = new Vector3(-8f, 2f, 0f) + run + Vector3.up * (run.magnitude * 0.25f);
        Assert.True((HipsBody(body).velocity - expected).magnitude < 0.01f, $"{HipsBody(body).velocity} vs {expected}");
    }

    [Fact]
    public void ClonesBleedWhereShotAndClearBloodClearsIt()
    {
        TestGame.Level();
        using var gore = TestGame.Setting("Gore", "Gore", false);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var drops = GameObject.Find("/TimelineClones_Blood/Droplets").GetComponent<ParticleSystem>();
        var mist = GameObject.Find("/TimelineClones_Blood/Mist").GetComponent<ParticleSystem>();
        Func<int> splats = () => Engine.Live<MeshRenderer>().Count(r => r.name == "BloodSplat" && r.gameObject.activeInHierarchy);
        TestGame.Press("Timeline Colliders/Timeline Clones", "Clear Blood");
        var box = Box(body, "limb");
        var gun = Fire(box.transform.position + Vector3.forward * 2f, box.transform.position);
        // 1.3 x Blood Amount 1: 29 drops, mist, a spray and spots on the floor below.
        Assert.Equal(29, drops.particleCount);
        Assert.True(mist.particleCount > 0);
        Assert.True(splats() >= 2, $"splats: {splats()}");
        using (TestGame.Setting("", "Blood Amount", 2f))
            gun.Fire();
        Assert.Equal(29 + 57, drops.particleCount);
        TestGame.Press("Timeline Colliders/Timeline Clones", "Clear Blood");
        Assert.Equal(0, drops.particleCount + mist.particleCount + splats());
        using (TestGame.Setting("", "Blood", false))
            gun.Fire();
        Assert.Equal(0, drops.particleCount + splats());
    }

    [Fact]
    public void ALevelLoadWarmsBloodAndGore()
    {
        var game = TestGame.Level();
        int ready = Count(TestGame.Log, "Blood and gore ready (");
        game.Run(1.4f);
        Assert.Equal(ready, Count(TestGame.Log, "Blood and gore ready ("));
        game.Run(0.2f);
        Assert.Equal(ready + 1, Count(TestGame.Log, "Blood and gore ready ("));
        // Once a session: the type preparation, the first-cut rehearsal on the player's avatar and the notification.
        Assert.Equal(1, Count(TestGame.Log, "First-cut rehearsal done ("));
        Assert.Single(BoneLib.StandIn.Notices.Sent, n => n.Message == "Blood and gore loaded.");
    }

    /// <summary>Records a take in which the player holds a gun in the right hand, aimed where the player will stand
    /// while it plays (z = -3), and fires it at 1.5 s; plays it, then puts the gun away and lets go.</summary>
    private static void RecordAShot()
    {
        var hand = TestGame.Shared.Rig.physicsRig.rightHand;
        var gun = MakeGun(new Vector3(0.9f, 1.45f, 0.3f), new Vector3(0f, 1.3f, -3f));
        hand.m_CurrentAttachedGO = gun.gameObject;
        bool fired = false;
        TestGame.RecordAndPlay(2f, t =>
        {
            if (t < 1.5f || fired) return;
            fired = true;
            gun.Fire();
        });
        Assert.True(WorldPlayer.playHead < 1.4f, "the clone has its body before its shot");
        hand.m_CurrentAttachedGO = null;
        gun.gameObject.SetActive(false);
    }

    [Theory]
    [InlineData("open", 80f)]
    [InlineData("wall", 100f)]
    [InlineData("light box", 80f)]
    [InlineData("setting off", 100f)]
    public void AClonesReplayedShotHurtsThePlayerUnlessCovered(string cover, float health)
    {
        var game = TestGame.Level();
        using var shoot = TestGame.Setting("Clones Fight Back", "Clones Shoot You", cover != "setting off");
        RecordAShot();
        if (cover is "wall" or "light box")
        {
            var box = new GameObject("Cover") { transform = { position = new Vector3(0.3f, 1.4f, -1.5f) } };
            box.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.3f);
            if (cover == "light box") box.AddComponent<Rigidbody>().mass = 1.5f;
        }
        var drops = GameObject.Find("/TimelineClones_Blood/Droplets").GetComponent<ParticleSystem>();
        TestGame.Press("Timeline Colliders/Timeline Clones", "Clear Blood");
        while (WorldPlayer.playHead < 1.6f) game.Frame();
        Assert.Equal(health, game.Rig.health.curr_Health);
        Assert.Equal(health < 100f, drops.particleCount > 0);
    }

    [Fact]
    public void TheShotOfAGunInThePlayersHandPassesThroughThePlayer()
    {
        var game = TestGame.Level();
        TestGame.RecordAndPlay(1f, _ => { });
        var hand = game.Rig.physicsRig.rightHand;
        var chest = game.Rig.avatar.animator.GetBoneTransform(HumanBodyBones.Chest).position;
        var gun = MakeGun(chest + new Vector3(0f, 0f, 1f), chest);
        hand.m_CurrentAttachedGO = gun.gameObject;
        gun.Fire();
        Assert.Equal(100f, game.Rig.health.curr_Health);
        // Let go, the same gun's shot counts as a clone's.
        hand.m_CurrentAttachedGO = null;
        gun.Fire();
        Assert.Equal(80f, game.Rig.health.curr_Health);
    }
}

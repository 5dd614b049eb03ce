/*
 * Drives the broken-bone behaviour through a test level with a recorded clone playing back. A bone
 * can break in three ways: a hard landing of a limp clone's hitbox on the floor, a quick twist of
 * a gripped forearm, or a menu button. Each test checks body.Broken against a bit mask, along with
 * the gore objects and the joints left behind. The left-hand grip is static XRInput state shared
 * across tests, so it is always cleared in a finally block.
 */
using System.Linq;
using Timeline.WorldRecording;
using TimelineClones;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Xunit;

namespace TimelineColliders.Tests;

public class BrokenBoneTests
{
    /// <summary>
    /// Bit masks compared with body.Broken: 1 &lt;&lt; 4 is 16 and 1 &lt;&lt; 8 is 256; a test
    /// passes only if exactly that bit is set.
    /// </summary>
    private const int LeftForearm = 1 << 4, LeftShin = 1 << 8;

    [Fact]
    public void LimpCloneLandingHardOnAnArmBreaksIt()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(6f, _ => { });
        game.Run(0.5f);
        var chest = body.Boxes.First(x => x.Bone == body.HipsBone);
        ShootingTests.ShootAt(chest);
        ShootingTests.ShootAt(chest);
        Assert.True(body.Limp, "two body shots leave the clone down");
        var arm = body.Boxes.First(x => x.Bone == body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm));
        var floor = GoreTests.Named("Floor").Single().GetComponent<Collider>();
        // Clearing the recorded sounds first lets the later Contains check see only the sounds
        // from these landings.
        AudioShots.Clear();

        // Between these two landings the break threshold lies above 6 and at or below 9 units of
        // speed.
        Land(arm, floor, 6f);
        game.Frame();
        Assert.Equal(0, body.Broken);
        Land(arm, floor, 9f);
        Assert.Equal(0, body.Broken);   // applied in the fixed step
        game.Frame(0.03f);
        Assert.Equal(LeftForearm, body.Broken);
        Assert.Contains(AudioShots.All, s => s.Clip.name.StartsWith("IxvaVel_Gore_snap"));
        // Index 4 is the same index as the forearm bit, so this checks that the broken joint's
        // limit was loosened to -150.
        Assert.Equal(-150f, RagdollDrag.LiveById[body.RecorderId].Joint[4].lowAngularXLimit.limit);
        Assert.True(GoreTests.Named("IxvaVel_BoneShard").Single().transform.IsChildOf(arm.Bone), "the shard sits on the loosened bone");
    }

    [Fact]
    public void SlowTwistDoesNotBreakButAQuickOneBreaksAndHangsTheArm()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(8f);
        game.Run(0.5f);
        var arm = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        try
        {
            Twist(game, body, 90f, 1.2f);
            Assert.Equal(0, body.Broken);
            // Sets the grip to zero for one frame, so the first grab ends before the next Twist
            // grips again from zero degrees.
            XRInput.Set(XRNode.LeftHand, "grip", 0f);
            game.Frame();
            Twist(game, body, 90f, 0.1f);
        }
        finally { XRInput.Set(XRNode.LeftHand, "grip", null); }
        Assert.Equal(LeftForearm, body.Broken);
        Assert.False(body.Dead, "an arm break leaves the clone up");
        Assert.True(arm.localScale.x < 0.01f, "the forearm is cut off the standing clone");
        var piece = GoreTests.Named("IxvaVel_Gib").Single();
        var anchor = GoreTests.Named("IxvaVel_BreakJoint").Single().GetComponent<Rigidbody>();
        Assert.Same(anchor, piece.GetComponent<ConfigurableJoint>().connectedBody);
        Assert.True(GoreTests.Named("IxvaVel_BoneShard").Single().transform.IsChildOf(piece.transform));
        game.Run(0.5f);
        Assert.True((anchor.position - arm.position).magnitude < 0.1f, "the hanging joint follows the walking stump");
    }

    [Fact]
    public void LegBreakKillsUntilRewoundBeforeIt()
    {
        var game = TestGame.Level();
        // Held for the whole test and disposed when the method returns.
        using var bone = TestGame.Setting("Broken Bones", "Bone", BonePart.LeftLeg);
        var body = TestGame.RecordAndPlay(6f);
        game.Run(1f);
        // Taken before the break, so the later Seek lands at a time when the shin was still whole.
        var before = WorldPlayer.playHead - 0.5f;
        TestGame.Press("Timeline Colliders/Timeline Clones/Broken Bones", "Break It On Nearest Clone");
        Assert.Equal(LeftShin, body.Broken);
        Assert.True(body.Dead && body.Limp, "a broken leg brings the clone down");
        Assert.Single(GoreTests.Named("IxvaVel_BoneShard"));
        game.Run(0.5f);
        Assert.Equal(LeftShin, body.Broken);

        WorldPlayer.Instance.Seek(before);
        game.Frame();
        Assert.Equal(0, body.Broken);
        Assert.False(body.Dead);
        Assert.Empty(GoreTests.Named("IxvaVel_BoneShard"));
    }

    /// <summary>A landing on the hitbox as the engine reports it: the floor's collider at the given speed.</summary>
    private static void Land(CloneHitbox box, Collider floor, float speed)
    {
        var at = box.transform.position;
        // Reports a relative velocity straight up at the given speed, with an upward normal at the
        // hitbox's own position.
        Engine.SendCollisionEnter(box.gameObject, new Collision(floor, Vector3.up * speed, new ContactPoint(at, Vector3.up)));
    }

    /// <summary>Grips the clone's left forearm with the left hand and turns the hand by degrees over seconds,
    /// keeping the palm on the forearm as the clone walks.</summary>
    private static void Twist(Game.Launcher game, CloneBody body, float degrees, float seconds)
    {
        var hand = game.Rig.physicsRig.leftHand;
        var a = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        var b = body.Anim.GetBoneTransform(HumanBodyBones.LeftHand);
        XRInput.Set(XRNode.LeftHand, "grip", 1f);
        // The 1e-4 tolerance keeps the last frame, where t reaches seconds, from being lost to
        // float rounding. With seconds 0.1, the final frame turns the hand the full degrees.
        for (float t = 0f; t <= seconds + 1e-4f; t += Game.Launcher.FrameSeconds)
        {
            hand.transform.rotation = Quaternion.AngleAxis(degrees * Mathf.Clamp01(t / seconds), Vector3.right);
            // The palm offset is read after the rotation, so moving the hand by it puts the palm
            // at the midpoint of the forearm bone.
            var palm = hand.palmPositionTransform.position - hand.transform.position;
            hand.transform.position = (a.position + b.position) * 0.5f - palm;
            game.Frame();
        }
    }
}

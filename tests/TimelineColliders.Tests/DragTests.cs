// Job 9: dragging ragdolled clones with the grip (RagdollDrag, Controls), FloorGuard's floor lift and limb tearing,
// and the weight and stiffness settings reaching live ragdolls.
using System;
using System.Linq;
using BoneLib;
using Game;
using Il2CppSLZ.Marrow;
using TimelineClones;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Xunit;

namespace TimelineColliders.Tests;

public class DragTests
{
    private const int LowerArm = 4, UpperArm = 3;
    /// <summary>Beside the clone's left forearm (it stands at the origin in T-pose), within grab reach.</summary>
    private static readonly Vector3 BesideForearm = new(-0.58f, 1.45f, 0.1f);

    [Fact]
    public void GripBesideAShotCloneHoldsItsBoneAndPullsItAlong()
    {
        var game = Ready();
        var body = ShotClone(game);
        var live = RagdollDrag.LiveById[body.RecorderId];
        Assert.False(body.Anim.enabled);
        Assert.All(new[] { 0, 1, UpperArm, LowerArm, 7, 8 }, i =>
        {
            Assert.Same(live.T[i].GetComponent<Rigidbody>(), live.Rb[i]);
            Assert.False(live.Rb[i].isKinematic);
            Assert.Equal(RagdollDrag.MassOf(i), live.Rb[i].mass);
        });
        Assert.Same(live.Rb[UpperArm], live.Joint[LowerArm].connectedBody);
        var hand = Player.LeftHand;
        try
        {
            using (TestGame.Setting("", "Drag Ragdolled Clones", false)) Grip(game, hand, BesideForearm);
            Assert.Null(hand.rb.GetComponent<ConfigurableJoint>());
            Grip(game, hand, BesideForearm);
            var joint = hand.rb.GetComponent<ConfigurableJoint>();
            Assert.Same(live.Rb[LowerArm], joint.connectedBody);
            Assert.Equal(ConfigurableJointMotion.Locked, joint.xMotion);
            Near(hand.palmPositionTransform.position, hand.rb.transform.TransformPoint(joint.anchor));
            Vector3 held = live.T[LowerArm].TransformPoint(joint.connectedAnchor);
            Assert.True(Vector3.Distance(held, BesideForearm) < 0.18f && Mathf.Abs(held.x - BesideForearm.x) < 0.01f,
                $"held at {held}, the forearm's point nearest the palm");

            hand.transform.position += Vector3.up * 0.5f;
            game.Frame();
            Assert.Same(joint, hand.rb.GetComponent<ConfigurableJoint>());
            Vector3 pull = -joint.currentForce;   // on the clone's bone, toward where the hand went
            Assert.True(Vector3.Dot(pull.normalized, Vector3.up) > 0.95f, $"pull {pull}");
        }
        finally { XRInput.Set(XRNode.LeftHand, "Grip", null); }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StandingCloneIsGrabbedOnlyWithGrabStandingClonesToo(bool allowed)
    {
        var game = Ready();
        var body = TestGame.RecordAndPlay(4f, _ => { });
        var hand = Player.LeftHand;
        try
        {
            using (TestGame.Setting("", "Grab Standing Clones Too", allowed)) Grip(game, hand, BesideForearm);
            var joint = hand.rb.GetComponent<ConfigurableJoint>();
            Assert.Equal(allowed, RagdollDrag.IsLive(body.RecorderId));
            Assert.Equal(allowed, joint != null);
            Assert.Equal(allowed, !body.Anim.enabled);
            if (allowed) Assert.Same(RagdollDrag.LiveById[body.RecorderId].Rb[LowerArm], joint.connectedBody);
        }
        finally { XRInput.Set(XRNode.LeftHand, "Grip", null); }
    }

    [Fact]
    public void FloorGuardLiftsASunkPelvisAndTearsALimbPulledPastWeightTimesTearStrength_ThePieceIsGrabbedFirst()
    {
        var game = Ready();
        var body = ShotClone(game);
        var live = RagdollDrag.LiveById[body.RecorderId];
        foreach (var rb in live.Rb) if (rb != null) rb.position += Vector3.down * 1.1f;   // sunk into the floor
        game.Run(0.1f);
        Assert.Equal(0.12f, live.Rb[0].position.y, 3);   // out of the floor (its top is at 0), with 0.12 m to spare
        Assert.Equal(1.45f - 1.1f + 0.22f, live.T[LowerArm].position.y, 3);   // the whole body went up by as much

        var hand = Player.LeftHand;
        try
        {
            Grip(game, hand, live.T[LowerArm].position + BesideForearm - new Vector3(-0.45f, 1.45f, 0f));
            Assert.Same(live.Rb[LowerArm], hand.rb.GetComponent<ConfigurableJoint>().connectedBody);
            // The stand-in does not simulate: the pull that the grab puts on the forearm is played by moving the
            // forearm 0.2 m off its elbow, which its joint reads as about 250 N (the limit at 30 kg and 1.2 is 353 N).
            live.Rb[LowerArm].position += new Vector3(-0.2f, 0f, 0f);
            float force = live.Joint[LowerArm].currentForce.magnitude;
            Assert.InRange(force, 30f * 9.81f * 0.6f, 30f * 9.81f * 1.2f);
            game.Run(0.3f);
            Assert.False(CloneGore.IsCut(body, LowerArm), "below weight x g x Tear Strength");
            using (TestGame.Setting("Gore", "Tear Strength (x weight)", 0.6f))
            {
                using (TestGame.Setting("Gore", "Pull To Tear Limbs Off", false)) game.Run(0.3f);
                Assert.False(CloneGore.IsCut(body, LowerArm), "tearing is off");
                game.Run(0.1f);
            }
            Assert.True(CloneGore.IsCut(body, LowerArm));
            Assert.Null(live.Rb[LowerArm]);
            var joint = hand.rb.GetComponent<ConfigurableJoint>();
            Assert.NotNull(joint.connectedBody);
            var piece = joint.connectedBody;
            Assert.DoesNotContain(piece, live.Rb);   // the hand now holds the torn-off piece

            // Let go, then grip beside the elbow, nearer the clone's upper arm than the piece: the piece comes first.
            Grip(game, hand, hand.palmPositionTransform.position, 0f);
            game.Frame();
            Assert.Null(hand.rb.GetComponent<ConfigurableJoint>());
            Vector3 palm = live.T[UpperArm].position + new Vector3(-0.37f, 0f, 0f);
            var pieceCol = piece.GetComponentsInChildren<Collider>().First(c => c.attachedRigidbody == piece);
            var armCol = body.Boxes.First(b => b.Bone == live.T[UpperArm]).Col;
            Assert.InRange(Vector3.Distance(armCol.ClosestPoint(palm), palm), 0f, Vector3.Distance(pieceCol.ClosestPoint(palm), palm));
            Assert.True(Vector3.Distance(pieceCol.ClosestPoint(palm), palm) < 0.18f);
            Grip(game, hand, palm);
            Assert.Same(piece, hand.rb.GetComponent<ConfigurableJoint>().connectedBody);
        }
        finally { XRInput.Set(XRNode.LeftHand, "Grip", null); }
    }

    [Fact]
    public void LettingGoReleasesTheBone()
    {
        var game = Ready();
        var body = ShotClone(game);
        var hand = Player.LeftHand;
        try
        {
            Grip(game, hand, BesideForearm);
            Assert.NotNull(hand.rb.GetComponent<ConfigurableJoint>());
            Grip(game, hand, BesideForearm, 0.5f);   // eased, not let go
            Assert.NotNull(hand.rb.GetComponent<ConfigurableJoint>());
            Grip(game, hand, BesideForearm, 0.2f);
            game.Frame();
            Assert.Null(hand.rb.GetComponent<ConfigurableJoint>());
            Assert.True(RagdollDrag.IsLive(body.RecorderId), "the clone stays a ragdoll");

            Grip(game, hand, BesideForearm);
            Assert.NotNull(hand.rb.GetComponent<ConfigurableJoint>());
            hand.m_CurrentAttachedGO = new GameObject("Picked up");   // the hand takes hold of something else
            game.Frame();
            game.Frame();
            Assert.Null(hand.rb.GetComponent<ConfigurableJoint>());
        }
        finally
        {
            XRInput.Set(XRNode.LeftHand, "Grip", null);
            hand.m_CurrentAttachedGO = null;
        }
    }

    [Fact]
    public void WeightAndStiffnessChangesReachLiveRagdollsAtOnce()
    {
        var game = Ready();
        var body = ShotClone(game);
        var live = RagdollDrag.LiveById[body.RecorderId];
        using (TestGame.Setting("", "Ragdoll Weight (kg)", 60))
        {
            Assert.Equal(6f * 60f / 28.5f, live.Rb[0].mass, 3);
            Assert.Equal(0.8f * 60f / 28.5f, live.Rb[LowerArm].mass, 3);
            using (TestGame.Setting("Ragdoll Stiffness", "Whole Body %", 50f))
            using (TestGame.Setting("Ragdoll Stiffness", "Left Arm %", 100f))
            {
                float m = live.Rb[LowerArm].mass, r = live.Rb[6].mass;
                Assert.Equal(900f * m, live.Joint[LowerArm].slerpDrive.positionSpring, 1);
                Assert.Equal(0.25f * 900f * r, live.Joint[6].slerpDrive.positionSpring, 1);
                Assert.Equal(4.75f, live.Rb[6].angularDrag, 3);
            }
            Assert.Equal(0f, live.Joint[LowerArm].slerpDrive.positionSpring);
        }
        Assert.Equal(6f * 30f / 28.5f, live.Rb[0].mass, 3);
    }

    /// <summary>A fresh level once the mod's deferred hooks are in (the one that stops replaying a dragged clone).</summary>
    private static Launcher Ready()
    {
        var game = TestGame.Level();
        TestGame.Hooked("clones-ragdoll-playback");
        return game;
    }

    /// <summary>A clone standing at the origin, shot dead through the head by the gun in the player's right hand.</summary>
    private static CloneBody ShotClone(Launcher game)
    {
        var body = TestGame.RecordAndPlay(4f, _ => { });
        ShootingTests.ShootAt(body.Boxes.First(b => b.Bone == body.HeadBone));
        Assert.True(body.Dead);
        Assert.True(RagdollDrag.IsLive(body.RecorderId));
        return body;
    }

    /// <summary>Puts the hand's palm at a point and sets its grip for one frame (a full grip is a fresh press).</summary>
    private static void Grip(Launcher game, Hand hand, Vector3 palm, float grip = 1f)
    {
        hand.transform.position += palm - hand.palmPositionTransform.position;
        if (grip > 0.6f)
        {
            XRInput.Set(XRNode.LeftHand, "Grip", 0f);
            game.Frame();
        }
        XRInput.Set(XRNode.LeftHand, "Grip", grip);
        game.Frame();
    }

    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"expected {expected}, got {actual}");
}

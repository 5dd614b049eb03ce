/*
 * Checks the hitbox body built for a replayed clone. RecordAndPlay records a take, starts playing
 * it and returns the CloneBody; each test then runs frames and inspects that body. The tests check
 * four things: the body matches the single playing rig recorder and tracks its bones; no body
 * exists while the avatar is inactive or its hips bone is renamed; the colliders of a seated car
 * and of a carried prop ignore the boxes; and turning the Enabled setting off and on destroys and
 * rebuilds the body.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using UnityEngine;
using Xunit;

namespace TimelineColliders.Tests;

public class CloneBodyTests
{
    /// <summary>
    /// Single throws unless playback holds exactly one rig recorder, so each test records exactly
    /// one take of the player.
    /// </summary>
    private static RigmanagerRecorder Clone() => WorldPlayer.Instance.playbackRecorders.OfType<RigmanagerRecorder>().Single();

    [Fact]
    public void ReplayedCloneGetsABodyThatFollowsItsBones()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(3f);
        Assert.Same(Clone().currentPlaybackAvatar, body.Avatar);
        Assert.Equal(Clone().recorderID, body.RecorderId);
        // Every box must be kinematic, so physics never pushes the body away from its bones.
        Assert.All(body.Boxes, b => Assert.True(b.Rb.isKinematic));
        var head = body.Boxes.First(b => b.Bone == body.HeadBone);
        var before = head.transform.position;
        // Over 1 s of replayed walking, the head box must move more than 0.5 m and still stay
        // within 0.3 m of the head bone.
        game.Run(1f);
        Assert.True((head.transform.position - before).magnitude > 0.5f, "the head's hitbox moves with the replayed walk");
        Assert.True((head.transform.position - body.HeadBone.position).magnitude < 0.3f);
        // Any collider of the rig will do here; passing true also returns inactive ones.
        var player = game.Rig.GetComponentsInChildren<Collider>(true).First();
        Assert.True(Physics.GetIgnoreCollision(head.Col, player), "clones don't block the player by default");
    }

    [Fact]
    public void InactiveOrNonHumanClonesGetNoBodyUntilTheyAreFit()
    {
        var game = TestGame.Level();
        TestGame.RecordAndPlay(2f);
        TestGame.Press("Timeline", "Play");
        var avatar = Clone().currentPlaybackAvatar;
        // An avatar that is inactive for a whole second must still have no body.
        avatar.gameObject.SetActive(false);
        game.Run(1f);
        Assert.Empty(TestGame.Bodies());
        var hips = avatar.animator.GetBoneTransform(HumanBodyBones.Hips);
        // With the hips bone renamed away from "Hips", no body is built even after the avatar is
        // active again; restoring the name must produce exactly one body within 0.6 s.
        hips.name = "Pelvis";
        avatar.gameObject.SetActive(true);
        game.Run(1f);
        Assert.Empty(TestGame.Bodies());
        hips.name = "Hips";
        game.Run(0.6f);
        Assert.Single(TestGame.Bodies());
    }

    [Fact]
    public void PropsAndCarsPassThroughCloneBodies()
    {
        var game = TestGame.Level();
        var car = new GameObject("Car");
        car.AddComponent<Rigidbody>();
        var hull = car.AddComponent<BoxCollider>();
        new GameObject("Seat").transform.SetParent(car.transform, false);
        car.transform.GetChild(0).gameObject.AddComponent<Seat>();
        var crate = new GameObject("Crate");
        crate.AddComponent<Il2CppSLZ.Marrow.Interaction.MarrowEntity>();
        crate.AddComponent<Rigidbody>();
        crate.AddComponent<BoxCollider>();
        // The crate is held during the take, so it is recorded and then replayed as a prop; the
        // hand lets go before playback is checked.
        game.Rig.physicsRig.rightHand.m_CurrentAttachedGO = crate;
        var body = TestGame.RecordAndPlay(2f);
        game.Rig.physicsRig.rightHand.m_CurrentAttachedGO = null;
        var prop = WorldPlayer.Instance.playbackRecorders.OfType<MarrowEntityRecorder>().Single().playbackObject;
        // 11 s runs well past the end of the 2 s take.
        game.Run(11f);
        Assert.All(body.Boxes, b => Assert.True(Physics.GetIgnoreCollision(b.Col, hull)));
        Assert.All(body.Boxes, b => Assert.True(Physics.GetIgnoreCollision(b.Col, prop.GetComponent<Collider>())));
    }

    [Fact]
    public void EnabledOffRemovesBodiesAndOnBuildsThemAgain()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(2f);
        // The box is kept so that, once the setting is off, Unity's overloaded == against null can
        // show it was destroyed.
        var box = body.Boxes[0];
        // The setting returns to on when the using block ends, so the last run must rebuild one
        // body.
        using (TestGame.Setting("", "Enabled", false))
        {
            game.Run(1f);
            Assert.Empty(TestGame.Bodies());
            Assert.True(box == null, "the hitboxes are destroyed");
        }
        game.Run(1f);
        Assert.Single(TestGame.Bodies());
    }
}

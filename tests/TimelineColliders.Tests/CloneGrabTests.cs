// Job 15, the grabbing half: a replayed clone's hand that reaches the player's arm holds it (CloneAttack.Tick), picks
// the player up, carries and throws them, and they stand up after; without throwing, it pulls the pelvis and a yank
// snaps the arm.
using System.Linq;
using Game;
using Il2CppSLZ.Marrow;
using Timeline.WorldRecording;
using TimelineClones;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TimelineColliders.Tests;

public class CloneGrabTests
{
    [Fact]
    public void CloneHandReplayedOntoYourArmPicksYouUpCarriesAndThrowsYou()
    {
        var game = TestGame.Level();
        var body = CloneSwingingItsArm(game);
        var physics = game.Rig.physicsRig;
        Until(game, () => physics.ragdolled, 1f);
        Assert.True(physics.ragdolled && physics.physicalLegs && !physics.ballLocoEnabled, "picked up: ragdolled");
        var joint = physics.torso.rbChest.GetComponent<ConfigurableJoint>();   // the forearm was grabbed: carried by the chest
        Assert.NotNull(joint);
        var anchor = joint.connectedBody;
        Assert.True(anchor.isKinematic);
        Assert.Equal(ConfigurableJointMotion.Locked, joint.yMotion);
        Assert.True(Vector3.Distance(anchor.position, body.RightHand.position) < 0.01f);
        Assert.True(Vector3.Distance(joint.transform.TransformPoint(joint.anchor), anchor.position) < 0.01f);

        // The arm swings up; the anchor moves on the fixed steps (50 Hz), so it may lag the hand by up to two frames.
        Until(game, () => WorldPlayer.playHead >= 1.56f, 2f);
        Assert.True(anchor.position.y > 1.5f, $"the anchor follows the hand: {anchor.position}");
        Assert.True(Vector3.Distance(anchor.position, body.RightHand.position) < 0.15f);

        Until(game, () => WorldPlayer.playHead >= 2f, 1f);
        Assert.True(joint == null && anchor == null, "let go after the swing");
        Vector3 thrown = physics.torso.rbChest.velocity;
        Assert.True(thrown.magnitude > 3f * 1.4f && Vector3.Dot(thrown.normalized, new Vector3(-1f, 1f, 0f).normalized) > 0.8f,
            $"thrown up and in, with the swing: {thrown}");
        Assert.Equal(thrown, physics.torso.rbPelvis.velocity);
        Assert.Contains("Thrown at", TestGame.Log);

        TestGame.Press("Timeline", "Stop");
        game.Run(8f);
        Assert.False(physics.ragdolled, "back on your feet");
        Assert.True(physics.ballLocoEnabled);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithoutThrowingAHoldPullsYouAndAYankSnapsYourArm(bool clonesGrab)
    {
        var game = TestGame.Level();
        using var noThrow = TestGame.Setting("Clones Fight Back", "Clones Pick You Up & Throw", false);
        using var grab = TestGame.Setting("Clones Fight Back", "Clones Grab You", clonesGrab);
        var health = game.Rig.health;
        var pelvis = game.Rig.physicsRig.torso.rbPelvis;
        CloneSwingingItsArm(game);
        int shots = AudioShots.Count;
        Until(game, () => WorldPlayer.playHead >= 1.4f, 2f);
        // Held 0.1 m above the forearm, the hand pulls the pelvis up toward itself.
        Assert.Equal(clonesGrab, pelvis.velocity.y > 0.3f && Mathf.Abs(pelvis.velocity.x) < 0.01f);
        Until(game, () => WorldPlayer.playHead >= 2f, 1f);
        Assert.False(game.Rig.physicsRig.ragdolled);
        bool snapped = AudioShots.All.Skip(shots).Any(s => s.Clip.name.Contains("snap"));
        Assert.Equal(clonesGrab, snapped);
        Assert.Equal(clonesGrab ? 75f : 100f, health.curr_Health);
    }

    /// <summary>
    /// A take of the player standing at the origin who swings the right arm up between 1.5 s and 1.75 s (4 m/s at
    /// the hand); while it plays, the player stands beside the clone with the left forearm 0.1 m under the clone's right hand.
    /// </summary>
    private static CloneBody CloneSwingingItsArm(Launcher game)
    {
        var shoulder = game.Rig.avatar.animator.GetBoneTransform(HumanBodyBones.RightShoulder);
        var body = TestGame.RecordAndPlay(3f, t =>
            shoulder.localRotation = Quaternion.Euler(0f, 0f, Mathf.Clamp01((t - 1.5f) / 0.25f) * 90f));
        shoulder.localRotation = Quaternion.identity;
        Assert.True(WorldPlayer.playHead < 1f);
        game.Rig.transform.position = new Vector3(1.3f, -0.1f, 0f);
        return body;
    }

    private static void Until(Launcher game, System.Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += Launcher.FrameSeconds) game.Frame();
    }
}

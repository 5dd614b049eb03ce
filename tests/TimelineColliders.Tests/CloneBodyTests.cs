using System.Linq;
using Timeline.WorldRecording;
using Timeline.WorldRecording.Recorders;
using TimelineClones;
using UnityEngine;
using Xunit;

namespace TimelineColliders.Tests;

public class CloneBodyTests
{
    [Fact]
    public void ReplayedCloneGetsABodyThatFollowsItsBones()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(3f);
        var clone = WorldPlayer.Instance.playbackRecorders.OfType<RigmanagerRecorder>().Single();
        Assert.Same(clone.currentPlaybackAvatar, body.Avatar);
        Assert.Equal(clone.recorderID, body.RecorderId);
        Assert.NotEmpty(body.Boxes);
        Assert.All(body.Boxes, b => Assert.True(b.Rb.isKinematic));
        var head = body.Boxes.First(b => b.Bone == body.HeadBone);
        var before = head.transform.position;
        game.Run(1f);
        Assert.True((head.transform.position - before).magnitude > 0.5f, "the head's hitbox moves with the replayed walk");
        Assert.True((head.transform.position - body.HeadBone.position).magnitude < 0.3f);
    }
}

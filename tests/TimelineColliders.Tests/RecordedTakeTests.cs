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

public class RecordedTakeTests
{
    [Fact]
    public void BloodCutAndGroanOnACloneAreSavedLoadedAndFireAgainAtTheirTimes()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(2.5f, _ => { });
        ushort clone = body.RecorderId;

        // Record over the playing take and shoot its clone in the head at 1 s.
        TestGame.Press("Timeline", "Record");
        RunTo(game, 1f);
        float shotAt = WorldPlayer.playHead;
        Shoot(TestGame.Bodies().Single(b => b.RecorderId == clone).HeadBone.position);
        RunTo(game, 2f);
        TestGame.Press("Timeline", "Stop");
        TestGame.Press("Timeline", "Save");

        game = TestGame.Level();
        TestGame.Press("Timeline", "Load");
        Assert.Equal(new[] { "Clone Blood", "Clone Gore", "Clone Voices" },
            WorldPlayer.Instance.Take.Select(r => r.GetName()).Where(n => n.StartsWith("Clone")).OrderBy(n => n));
        TestGame.Press("Timeline", "Play");
        float blood = -1f, cut = -1f, groan = -1f;
        int drops = Drops();
        while (WorldPlayer.playHead < 2f)
        {
            game.Frame();
            var b = ClonesMod.BodyOf(clone);
            if (blood < 0f && Drops() > drops) blood = WorldPlayer.playHead;
            if (cut < 0f && b != null && CloneGore.IsCut(b, CloneGore.Head)) cut = WorldPlayer.playHead;
            if (groan < 0f && Object.FindObjectsOfType<AudioSource>().Any(s => s.name == "IxvaVel_Groan" && s.isPlaying))
                groan = WorldPlayer.playHead;
            drops = Drops();
        }
        Console.WriteLine($"shot {shotAt} blood {blood} cut {cut} groan {groan}");
        Assert.InRange(blood, shotAt - 0.02f, shotAt + 0.05f);
        Assert.InRange(cut, shotAt - 0.02f, shotAt + 0.05f);
        Assert.InRange(groan, shotAt - 0.02f, shotAt + 0.05f);
    }

    private static void RunTo(Launcher game, float head)
    {
        while (WorldPlayer.playHead < head) game.Frame();
    }

    private static void Shoot(Vector3 target)
    {
        var go = new GameObject("Test Gun");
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
        return go != null ? go.GetComponent<ParticleSystem>().particleCount : 0;
    }
}

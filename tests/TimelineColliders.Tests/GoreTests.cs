/*
 * Tests gore on replayed clones. Shots or blade swings past a threshold collapse a limb's bone to
 * near-zero scale, spawn a loose IxvaVel_Gib piece that shares the avatar's mesh, add IxvaVel_Gore
 * stumps, and drop the limb's hitboxes. Settings are scoped with using, so each test restores
 * them. Further tests check that hits stay counted after a failed cut, that an already-off part
 * ignores a bone break, that seeking to before a cut undoes it, and that Limbs Regrow brings an
 * arm back with scars. Named finds live objects by name; Swing plays a single blade frame.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Timeline.WorldRecording;
using TimelineClones;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TimelineColliders.Tests;

public class GoreTests
{
    private const string Gore = "Gore";

    [Fact]
    public void ShotsBlowALegOffIntoATimedPieceAndBringTheCloneDown()
    {
        var game = TestGame.Level();
        using var a = TestGame.Setting(Gore, "Shots To Blow Limb Off", 2f);
        using var b = TestGame.Setting(Gore, "Pieces Last (seconds)", 5f);
        using var c = TestGame.Setting(Gore, "Gore Volume", 0.5f);
        // Shots To Injure is set high so that the two leg shots stay below it and only gore
        // reacts.
        using var d = TestGame.Setting("Shot Reactions", "Shots To Injure", 10f);
        var body = TestGame.RecordAndPlay(8f);
        // Lets playback run for half a second before the hitboxes are looked up.
        game.Run(0.5f);
        var leg = body.Anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
        var box = body.Boxes.First(x => x.Bone == leg);
        var shin = body.Boxes.First(x => x.Bone == body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg));

        ShootingTests.ShootAt(box);
        // Index 7 of PartHits is where hits on this upper leg are counted.
        Assert.Equal(1f, body.PartHits[7]);
        Assert.True(leg.localScale.x > 0.5f, "one shot leaves the leg on");
        Assert.False(body.Dead);
        // Cleared so that the sound check below sees only what the cutting shot played.
        AudioShots.Clear();

        ShootingTests.ShootAt(box);
        // A scale under 0.01 is how these tests tell that a bone was cut; Swing uses the same
        // test.
        Assert.True(leg.localScale.x < 0.01f, "the leg's bone collapses");
        var gib = Named("IxvaVel_Gib").Single();
        Assert.False(gib.GetComponent<Rigidbody>().isKinematic);
        var skin = gib.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Same(body.Avatar.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh, skin.sharedMesh);
        Assert.Contains(skin.bones, t => t.name == "LeftFoot" && t.IsChildOf(gib.transform));
        var stumps = Named("IxvaVel_Gore").ToList();
        Assert.Equal(2, stumps.Count);   // on the body and on the piece
        Assert.All(stumps, s => Assert.NotEmpty(s.GetComponent<MeshFilter>().sharedMesh.triangles));
        Assert.All(stumps, s => Assert.NotNull(s.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseMap")));
        // The limb sound must play at the Gore Volume set above, 0.5.
        Assert.Contains(AudioShots.All, s => s.Clip.name.StartsWith("IxvaVel_Gore_limb") && s.VolumeScale == 0.5f);
        Assert.DoesNotContain(box, body.Boxes);
        // The shin below the cut loses its hitbox too, and that hitbox is deactivated.
        Assert.DoesNotContain(shin, body.Boxes);
        Assert.False(shin.gameObject.activeSelf);
        Assert.True(body.Dead && CloneWrithe.Is(body), "a leg off brings the clone down writhing");

        // 5.5 s is past the 5 s Pieces Last setting, so the piece must be gone.
        game.Run(5.5f);
        Assert.Empty(Named("IxvaVel_Gib"));
        Assert.True(leg.localScale.x < 0.01f, "the leg stays off after its piece is gone");
    }

    [Fact]
    public void BladeSwingCutsAnArmOffOnlyFromCuttingSpeed()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(6f, _ => { });
        game.Run(0.5f);
        var arm = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        var box = body.Boxes.First(x => x.Bone == arm);

        // A swing at 3 must not cut and a swing at 4 must, which puts the cutting-speed threshold
        // between them.
        Assert.False(Swing(game, box, 3f));
        game.Run(0.5f);
        Assert.True(Swing(game, box, 4f));
    }

    [Fact]
    public void HitsStayCountedAfterAFailedCut()
    {
        var game = TestGame.Level();
        using var a = TestGame.Setting(Gore, "Shots To Blow Limb Off", 2f);
        using var d = TestGame.Setting("Shot Reactions", "Injuries", false);
        var body = TestGame.RecordAndPlay(6f);
        game.Run(0.5f);
        var arm = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        var box = body.Boxes.First(x => x.Bone == arm);
        var skin = body.Avatar.GetComponentInChildren<SkinnedMeshRenderer>();
        var mesh = skin.sharedMesh;

        ShootingTests.ShootAt(box);
        skin.sharedMesh = null;   // nothing to cut: the attempt fails
        ShootingTests.ShootAt(box);
        Assert.True(arm.localScale.x > 0.5f);
        // Index 4 counts lower-arm hits; both shots are counted even though the second cut failed.
        Assert.Equal(2f, body.PartHits[4]);
        skin.sharedMesh = mesh;
        ShootingTests.ShootAt(box);
        // The count is already past 2, so the first shot with the mesh back cuts.
        Assert.True(arm.localScale.x < 0.01f, "the next shot cuts");
    }

    [Fact]
    public void APartAlreadyOffDoesNothing()
    {
        var game = TestGame.Level();
        // One shot cuts the arm off. The Broken Bones part is set to the left arm so that the
        // break button below targets a part that is already off.
        using var a = TestGame.Setting(Gore, "Shots To Blow Limb Off", 1f);
        using var d = TestGame.Setting("Shot Reactions", "Injuries", false);
        using var e = TestGame.Setting("Broken Bones", "Bone", BonePart.LeftArm);
        var body = TestGame.RecordAndPlay(6f);
        game.Run(0.5f);
        var arm = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        ShootingTests.ShootAt(body.Boxes.First(x => x.Bone == arm));
        Assert.Single(Named("IxvaVel_Gib"));
        AudioShots.Clear();

        TestGame.Press("Timeline Colliders/Timeline Clones/Broken Bones", "Break It On Nearest Clone");
        game.Frame();
        // The break must do nothing at all: no break counted, no sound, no new gib and no bone
        // shards.
        Assert.Equal(0, body.Broken);
        Assert.Empty(AudioShots.All);
        Assert.Single(Named("IxvaVel_Gib"));
        Assert.Empty(Named("IxvaVel_BoneShard"));
    }

    [Fact]
    public void RewindingBeforeTheCutPutsTheHeadBack()
    {
        var game = TestGame.Level();
        using var a = TestGame.Setting(Gore, "Shots To Blow Head Off", 2f);
        var body = TestGame.RecordAndPlay(6f);
        game.Run(1f);
        // The seek target, taken 0.5 s before the shots are fired.
        var before = WorldPlayer.playHead - 0.5f;
        var head = body.Boxes.First(x => x.Bone == body.HeadBone);
        ShootingTests.ShootAt(head);
        Assert.True(body.HeadBone.localScale.x > 0.5f, "the first shot kills but leaves the head on");
        ShootingTests.ShootAt(head);
        Assert.True(body.HeadBone.localScale.x < 0.01f);
        Assert.False(head.gameObject.activeSelf);

        WorldPlayer.Instance.Seek(before);
        // One frame after the seek, the scale, the hitbox, the head's hit count at index 2, the
        // gore objects and the clone's life are all back.
        game.Frame();
        Assert.Equal(1f, body.HeadBone.localScale.x, 3);
        Assert.True(head.gameObject.activeSelf);
        Assert.Contains(head, body.Boxes);
        Assert.Equal(0f, body.PartHits[2]);
        Assert.Empty(Named("IxvaVel_Gib"));
        Assert.Empty(Named("IxvaVel_Gore"));
        Assert.False(body.Dead);
        game.Run(1f);
        // The cut is not part of the replay, so playing past its time leaves the head on.
        Assert.True(body.HeadBone.localScale.x > 0.5f, "playing on past the cut leaves the head on");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithLimbsRegrowOnAShotOffArmIsBackAfterRegrowAfterSecondsWithHealedScarsAtTheJoint(bool regrow)
    {
        var game = TestGame.Level();
        using var a = TestGame.Setting(Gore, "Shots To Blow Limb Off", 1f);
        using var b = TestGame.Setting(Gore, "Limbs Regrow", regrow);
        using var c = TestGame.Setting(Gore, "Regrow After (seconds)", 5f);
        using var d = TestGame.Setting("Shot Reactions", "Injuries", false);
        var body = TestGame.RecordAndPlay(9f);
        game.Run(0.5f);
        var arm = body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        var box = body.Boxes.First(x => x.Bone == arm);
        ShootingTests.ShootAt(box);
        // Scars are taken before the regrow, so that Except below keeps only the new ones.
        var scars = Named("IxvaVel_Scar");

        // 4.8 s after the shot is still short of the 5 s Regrow After setting; the next 0.4 s
        // brings it to 5.2 s.
        game.Run(4.8f);
        Assert.True(arm.localScale.x < 0.01f && !box.gameObject.activeSelf, "still off before Regrow After seconds");
        game.Run(0.4f);
        Assert.Equal(regrow, arm.localScale.x > 0.5f);
        Assert.Equal(regrow, box.gameObject.activeSelf && body.Boxes.Contains(box));
        var healed = Named("IxvaVel_Scar").Except(scars).ToArray();
        // A regrown arm must come with four new scars; with regrowing off, there are none.
        Assert.Equal(regrow ? 4 : 0, healed.Length);
        Assert.All(healed, g => Assert.True(Vector3.Distance(g.transform.position, arm.position) < 0.15f, "at the elbow"));
    }

    /// <summary>
    /// Internal so that other test classes can also find objects by name among live objects.
    /// </summary>
    internal static GameObject[] Named(string name) => Engine.Live<GameObject>().Where(o => o.name == name).ToArray();

    /// <summary>Swings a blade held in the left hand through the hitbox at the given speed; true when it cut.</summary>
    private static bool Swing(Game.Launcher game, CloneHitbox box, float speed)
    {
        var blade = new GameObject("TestBlade");
        blade.AddComponent<StabSlash>();
        var rb = blade.AddComponent<Rigidbody>();
        // The blade is kinematic, so only the velocity set below gives it cutting speed.
        rb.isKinematic = true;
        blade.AddComponent<BoxCollider>().size = new Vector3(0.02f, 0.6f, 0.05f);
        var hand = game.Rig.physicsRig.leftHand;
        // The blade starts 0.08 m in front of the box centre and moves along -forward, into the
        // box.
        var at = box.Col.bounds.center + Vector3.forward * 0.08f;
        blade.transform.position = at;
        hand.transform.position = at;
        rb.velocity = -Vector3.forward * speed;
        // Attached to the hand for exactly one frame, then detached and destroyed, so each swing
        // starts from a fresh blade.
        hand.m_CurrentAttachedGO = blade;
        var bone = box.Bone;
        game.Frame();
        hand.m_CurrentAttachedGO = null;
        Object.Destroy(blade);
        return bone.localScale.x < 0.01f;
    }
}

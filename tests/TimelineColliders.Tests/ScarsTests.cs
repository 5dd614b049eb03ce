/*
 * Tests that the game's own attacks leave scar decals on clone hitboxes and the player rig. Hits
 * go through ImpactProperties.ReceiveAttack on the struck collider, and scars are found as live
 * objects named IxvaVel_Scar, either under a given transform or anywhere. The tests check a round
 * hole from a gunshot, a long gash from a slice, no scar from a blunt hit or with the Wounds &
 * Scars setting off, and a limit of 160 scars with the oldest removed first.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TimelineColliders.Tests;

/// <summary>Wounds and scars from the game's own hits (issue 7, job 12).</summary>
public class ScarsTests
{
    [Fact]
    public void TheGameHitsLeaveHolesAndGashesOnBodiesUntilScarsGoOff()
    {
        var game = TestGame.Level();
        TestGame.Hooked("scars-attack");
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var chest = MeleeTests.Box(body, body.ChestBone);

        var gun = new GameObject("Pistol").AddComponent<Gun>();
        // The gun sits 1 m short of the chest along z, facing it along its default forward.
        gun.transform.position = chest.Col.bounds.center - Vector3.forward;
        gun.Fire();
        var hole = Assert.Single(Scars(chest.transform));
        // A bullet hole is round: equal width and height.
        Assert.Equal(hole.transform.lossyScale.x, hole.transform.lossyScale.y, 0.001f);

        var rigChest = game.Rig.physicsRig.torso.rbChest.GetComponent<Collider>();
        Hit(rigChest, AttackType.Slicing);
        var gash = Assert.Single(Scars(rigChest.transform));
        Assert.True(gash.transform.lossyScale.y > 2f * gash.transform.lossyScale.x, "a slice leaves a long gash");

        using (TestGame.Setting("Gore", "Wounds & Scars", false))
        {
            // Turning the setting off clears the scars already made, not only later ones.
            Assert.Empty(Scars(null));
            Hit(rigChest, AttackType.Stabbing);
            Assert.Empty(Scars(null));
        }
    }

    [Fact]
    public void ABluntHitLeavesNoScar()
    {
        var game = TestGame.Level();
        TestGame.Hooked("scars-attack");
        var body = TestGame.RecordAndPlay(1f, _ => { });
        Hit(MeleeTests.Box(body, body.HeadBone).Col, AttackType.Blunt);
        Assert.Empty(Scars(null));
    }

    [Fact]
    public void NoMoreThan160ScarsAtOnce()
    {
        var game = TestGame.Level();
        TestGame.Hooked("scars-attack");
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var col = MeleeTests.Box(body, body.HipsBone).Col;
        Hit(col, AttackType.Piercing);
        var first = Scars(null).Single();
        // 1 + 169 = 170 hits leave 160 scars, so the 10 oldest are gone.
        for (int i = 0; i < 169; i++) Hit(col, AttackType.Piercing);
        Assert.Equal(160, Scars(null).Length);
        Assert.True(first == null, "the oldest scar made way");
    }

    /// <summary>The game's attack on a collider, through the surface (ImpactProperties) it sits on.</summary>
    private static void Hit(Collider col, AttackType type)
    {
        // Reuses the collider's surface component if present, otherwise adds one.
        var surface = col.GetComponent<ImpactProperties>() ?? col.gameObject.AddComponent<ImpactProperties>();
        surface.ReceiveAttack(new Attack
        {
            collider = col, origin = col.bounds.center - Vector3.forward, direction = Vector3.forward,
            normal = -Vector3.forward, damage = 20f, attackType = type,
        });
    }

    /// <summary>The live scar decals, under <paramref name="on"/> or anywhere.</summary>
    private static GameObject[] Scars(Transform on) => Engine.Live<GameObject>()
        .Where(g => g != null && g.name == "IxvaVel_Scar" && (on == null || g.transform.parent == on)).ToArray();
}

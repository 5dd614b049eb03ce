/*
 * Tests for fists and held weapons hitting a playing clone. Each test builds a level, turns combat
 * on where it needs damage, and plays a one-second take so a clone stands there. It then moves the
 * player's hand or a weapon made in code onto one of the clone's hitboxes with a set velocity,
 * steps frames, and reads the clone's HP, death, gore, droplet count and joints. Player is static,
 * so anything a test attaches to a hand is cleared again before the test ends.
 */
using System.Linq;
using BoneLib;
using Game;
using Il2CppSLZ.Marrow;
using TimelineClones;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TimelineColliders.Tests;

/// <summary>Fists, melee weapons, blades and stabs that stick (issue 7, job 8).</summary>
public class MeleeTests
{
    /// <summary>
    /// The same string is passed as both the page and the setting name to TestGame.Setting.
    /// </summary>
    private const string Combat = "Fist & Melee Combat";

    [Fact]
    public void FistsPunchACloneDownAfterPunchesToRagdoll()
    {
        var game = TestGame.Level();
        // Held by a using, so its Dispose runs when the test method returns.
        using var on = TestGame.Setting(Combat, Combat, true);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var chest = Box(body, body.ChestBone);
        int punches = 0, drops = Drops();
        // The 10-punch cap only stops a failing run from looping forever; the clone is expected to
        // drop at exactly five.
        while (!body.Dead && punches < 10)
        {
            // At 4 m/s along z the punch counts; the next test shows that 2.5 m/s does not.
            Punch(game, Player.RightHand, chest.Col.bounds.center, new Vector3(0f, 0f, 4f));
            punches++;
            // Blood is checked only on the first punch, against the count taken before the loop.
            if (punches == 1) Assert.True(Drops() > drops, "a punch draws blood");
            // Waits 0.4 s between punches, the same gap the weapon test uses to get past the
            // cooldown.
            game.Run(0.4f);
        }
        Assert.True(body.Dead);
        Assert.Equal(5, punches);
    }

    [Fact]
    public void ASlowHandOrAHandHoldingSomethingDoesNotPunch()
    {
        var game = TestGame.Level();
        using var on = TestGame.Setting(Combat, Combat, true);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var at = Box(body, body.ChestBone).Col.bounds.center;
        // Too slow to count as a punch.
        Punch(game, Player.RightHand, at, new Vector3(0f, 0f, 2.5f));
        // Any attached object marks the hand as holding something, so even a 6 m/s swing of it is
        // not a punch.
        Player.LeftHand.m_CurrentAttachedGO = new GameObject("Cup");
        Punch(game, Player.LeftHand, at, new Vector3(0f, 0f, 6f));
        Player.LeftHand.m_CurrentAttachedGO = null;
        // Neither hand did damage, so the clone keeps full health.
        Assert.Equal(100f, body.Hp);
    }

    [Fact]
    public void AMeleeWeaponHitsOncePerFreshContactAndCooldown()
    {
        var game = TestGame.Level();
        using var on = TestGame.Setting(Combat, Combat, true);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var chest = Box(body, body.ChestBone).Col.bounds.center;
        var bat = Weapon("Bat", blade: false);
        var hand = Player.RightHand;
        // Attaching the bat to the hand makes it a held weapon; the finally clears it whether or
        // not an assertion fails.
        hand.m_CurrentAttachedGO = bat.gameObject;
        try
        {
            Swing(game, bat, chest, 3f);                       // lands
            float hp = body.Hp;
            // Each landed hit takes a third of 100 HP: 100 − 33.3 ≈ 66.7.
            Assert.Equal(100f - 100f / 3f, hp, 0.1f);
            game.Frame();                                      // held against the body: no second hit
            Assert.Equal(hp, body.Hp);
            Away(game, bat);
            Swing(game, bat, chest, 3f);                       // fresh contact, but within the cooldown
            Assert.Equal(hp, body.Hp);
            Away(game, bat);
            // 0.4 s is enough to clear the cooldown.
            game.Run(0.4f);
            // Fresh and past the cooldown, but 2 m/s is below the speed a hit needs.
            Swing(game, bat, chest, 2f);                       // too slow
            Assert.Equal(hp, body.Hp);
            Away(game, bat);
            // Lands. The final assertion needs this hit (third of three at 79), so the slow swing
            // at 73 set no cooldown.
            Swing(game, bat, chest, 3f);                       // fast, fresh and past the cooldown
            Away(game, bat);
            game.Run(0.4f);
            Swing(game, bat, chest, 3f);
            Assert.True(body.Dead, "Melee Hits To Ragdoll (3) hits drop the clone");
        }
        finally { hand.m_CurrentAttachedGO = null; }
    }

    [Fact]
    public void ABladeSwungAtAnArmCutsItOff()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var arm = Box(body, body.Anim.GetBoneTransform(HumanBodyBones.LeftLowerArm));
        var sword = Weapon("Sword", blade: true);
        Player.RightHand.m_CurrentAttachedGO = sword.gameObject;
        // 5 m/s is fast enough to cut.
        try { Swing(game, sword, arm.Col.bounds.center, 5f); }
        finally { Player.RightHand.m_CurrentAttachedGO = null; }
        Assert.True(CloneGore.IsCut(body, 4), "the forearm comes off");
        Assert.Equal(100f, body.Hp);   // melee combat is off: a blade cuts but does no damage
    }

    [Fact]
    public void AStabHurtsBleedsSkipsTheGameStabAndSticksInADeadClone()
    {
        var game = TestGame.Level();
        TestGame.Hooked("clone-stab");
        using var on = TestGame.Setting(Combat, Combat, true);
        // With hits-to-ragdoll at 1, one stab is enough to drop the clone.
        using var one = TestGame.Setting(Combat, "Melee Hits To Ragdoll", 1f);
        var body = TestGame.RecordAndPlay(1f, _ => { });
        var chest = Box(body, body.ChestBone);
        var knife = Weapon("Knife", blade: true);
        var blade = knife.GetComponent<Collider>();
        var at = chest.Col.bounds.center;
        knife.transform.position = at - Vector3.forward * 0.2f;
        int drops = Drops();

        // The contact faces back toward the knife, which sits 0.2 m in front of the chest.
        var contact = new ContactPoint(at, -Vector3.forward);
        // The enter is sent to both objects, each seeing the other's collider and an opposite
        // relative velocity.
        Engine.SendCollisionEnter(chest.gameObject, new Collision(blade, new Vector3(0f, 0f, -2f), contact));
        Engine.SendCollisionEnter(knife.gameObject, new Collision(chest.Col, new Vector3(0f, 0f, 2f), contact));
        Assert.True(Drops() > drops, "a stab draws blood");
        // Collisions between the blade and the chest box are turned off.
        Assert.True(Physics.GetIgnoreCollision(blade, chest.Col), "the blade passes into the body");
        Assert.Empty(knife.GetComponents<ConfigurableJoint>());   // the game's own stab is skipped on hitboxes
        Assert.False(body.Dead);                                   // the damage waits for UpdateStabs

        // One frame lets the deferred stab damage run.
        game.Frame();
        Assert.True(body.Dead);
        var stuck = knife.GetComponent<FixedJoint>();
        Assert.NotNull(stuck);
        // The knife is stuck to the chest's rigidbody, which is no longer kinematic once the clone
        // drops.
        Assert.Same(chest.Col.attachedRigidbody, stuck.connectedBody);
        Assert.False(stuck.connectedBody.isKinematic);
    }

    /// <summary>
    /// The first hitbox on the given bone; First throws if the body has none. Internal because
    /// ScarsTests uses it too.
    /// </summary>
    internal static CloneHitbox Box(CloneBody body, Transform bone) => body.Boxes.First(b => b.Bone == bone);

    /// <summary>
    /// Sums the particles of every live system named Droplets.
    /// </summary>
    private static int Drops() => Engine.Live<ParticleSystem>().Where(p => p.name == "Droplets").Sum(p => p.particleCount);

    /// <summary>One frame with the hand's palm at <paramref name="at"/> moving at <paramref name="velocity"/>; then
    /// the hand goes back, still.</summary>
    private static void Punch(Launcher game, Hand hand, Vector3 at, Vector3 velocity)
    {
        var home = hand.transform.localPosition;
        // Shifts the whole hand by the palm's offset, so the palm lands on the target.
        hand.transform.position += at - hand.palmPositionTransform.position;
        hand.rb.velocity = velocity;
        game.Frame();
        // Puts the hand back and stops it, so the next frame sees no swing.
        hand.transform.localPosition = home;
        hand.rb.velocity = Vector3.zero;
    }

    /// <summary>A grabbable stick (0.5 m along z) with its own rigidbody; a blade has the game's StabSlash.</summary>
    private static Rigidbody Weapon(string name, bool blade)
    {
        var go = new GameObject(name);
        var rb = go.AddComponent<Rigidbody>();
        // No gravity, so the weapon stays where Swing or Away puts it between frames.
        rb.useGravity = false;
        go.AddComponent<InteractableHost>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.04f, 0.5f);
        if (blade) go.AddComponent<StabSlash>();
        return rb;
    }

    /// <summary>One frame with the weapon's tip at <paramref name="at"/>, moving forward at the given speed, the hand on its grip.</summary>
    private static void Swing(Launcher game, Rigidbody weapon, Vector3 at, float speed)
    {
        // The box is 0.5 m long, so with its centre 0.2 m short of the target its front end
        // reaches 0.05 m past it.
        weapon.transform.position = at - Vector3.forward * 0.2f;
        // The hand sits 0.4 m short of the target, on the back half of the stick.
        Player.RightHand.transform.position = weapon.transform.position - Vector3.forward * 0.2f;
        weapon.velocity = Vector3.forward * speed;
        game.Frame();
    }

    /// <summary>One frame with the weapon pulled a metre back, still.</summary>
    private static void Away(Launcher game, Rigidbody weapon)
    {
        // A metre back breaks the contact, so the next swing is a fresh one.
        weapon.transform.position -= Vector3.forward;
        weapon.velocity = Vector3.zero;
        game.Frame();
    }
}

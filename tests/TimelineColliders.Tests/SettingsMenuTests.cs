/*
 * Checks that Timeline Clones menu items write MelonPreferences.cfg as soon as they change, round
 * whole-number counts, and act on the clones. The first test runs two launcher processes on one
 * folder: the first presses items at set times and ends without quitting, and the second only
 * loads what the first left in the file. The other tests share the in-process launch.
 * TestGame.Setting changes an item there and sets it back when disposed.
 */
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using TimelineClones;
using Xunit;

namespace TimelineColliders.Tests;

public class SettingsMenuTests
{
    /// <summary>
    /// Page path that all clone settings sit under; sub-pages follow after a slash, and in "--at"
    /// arguments the item name follows after a colon.
    /// </summary>
    private const string Clones = "Timeline Colliders/Timeline Clones";

    /// <summary>
    /// The whole file is read so the asserts can match exact lines, with their newlines, for each
    /// key.
    /// </summary>
    private static string Prefs(string folder) => File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"));

    [Fact]
    public void MenuChangesAreSavedAtOnceAndTheNextLaunchShowsThem()
    {
        // A fresh folder starts from default settings, so the second launch can only see what the
        // first one saved.
        var folder = TestGame.NewFolder();
        // Ended without quitting, so only the saves the items made themselves reach the file.
        var first = TestGame.Launch(folder, "--seconds", "2", "--no-quit",
            "--at", "0.5", Clones + ":Enabled",
            "--at", "0.5", Clones + ":Ragdoll Weight (kg)",
            "--at", "0.5", Clones + "/Fist & Melee Combat:Fist & Melee Combat",
            "--at", "0.5", Clones + "/Gore:Gore Volume",
            "--at", "0.6", Clones + "/Broken Bones:Bone",
            "--at", "0.6", Clones + "/Clones Fight Back:Shot Damage",
            "--at", "0.6", Clones + "/Ragdoll Stiffness:Whole Body %",
            "--at", "0.7", Clones + "/Ragdoll Stiffness:Whole Body %");
        Assert.Contains("      [Bool] Enabled = false\n", first);
        Assert.Contains("      [Int] Ragdoll Weight (kg) = 40 (10..300, step 10)\n", first);

        var prefs = Prefs(folder);
        // Each saved key carries its description as a comment line above it, and its key name
        // differs from the menu label.
        Assert.Contains("# Give Timeline clones bodies\nEnabled = false\n", prefs);
        Assert.Contains("# Punches and melee hits can kill clones\nFistMeleeCombat = true\n", prefs);
        Assert.Contains("\nRagdollWeightKg = 40\n", prefs);
        Assert.Contains("\nCloneShotDamage = 25.0\n", prefs);
        Assert.Contains("\nStiffWholeBody = 10.0\n", prefs);
        // The enum is saved as quoted text, not as a number.
        Assert.Contains("\nBreakChoice = \"RightArm\"\n", prefs);
        Assert.Contains("\nGoreVolume = 1.0\n", prefs); // at its maximum already: clamped

        // The second launch quits normally after a second; its menu printout indents nested pages
        // further and shows the values read back from the file.
        var second = TestGame.Launch(folder, "--seconds", "1");
        Assert.Contains("      [Bool] Enabled = false\n", second);
        Assert.Contains("      [Int] Ragdoll Weight (kg) = 40 (10..300, step 10)\n", second);
        Assert.Contains("        [Bool] Fist & Melee Combat = true\n", second);
        Assert.Contains("        [Float] Shot Damage = 25 (0..100, step 5)\n", second);
        Assert.Contains("        [Float] Whole Body % = 10 (0..100, step 5)\n", second);
        Assert.Contains("        [Enum] Bone = RightArm\n", second);
        Assert.Contains("        [Float] Gore Volume = 1 (0.1..1, step 0.1)\n", second);
    }

    // Counts are whole numbers: a value between them is rounded before it is stored; other values are kept as given.
    [Theory]
    [InlineData("Fist & Melee Combat", "Punches To Ragdoll", 3.4f, "PunchesToKill = 3.0")]
    [InlineData("Fist & Melee Combat", "Melee Hits To Ragdoll", 4.6f, "MeleeHitsToKill = 5.0")]
    [InlineData("Shots To Kill", "Head Shots", 2.6f, "HeadShotsToKill = 3.0")]
    [InlineData("Shots To Kill", "Body Shots", 4.4f, "BodyShotsToKill = 4.0")]
    [InlineData("Shots To Kill", "Arm / Leg Shots", 7.7f, "LimbShotsToKill = 8.0")]
    [InlineData("Shot Reactions", "Fly Back Speed (m/s)", 9.2f, "FlyBackSpeed = 9.0")]
    [InlineData("Shot Reactions", "Shots To Injure", 3.6f, "ShotsToInjure = 4.0")]
    [InlineData("Gore", "Shots To Blow Head Off", 2.4f, "GoreHeadShots = 2.0")]
    [InlineData("Gore", "Shots To Blow Limb Off", 3.7f, "GoreLimbShots = 4.0")]
    [InlineData("Shot Reactions", "Running Boost (x)", 2.3f, "MomentumBoost = 2.3")]
    [InlineData("Broken Bones", "Break Speed (m/s)", 6.5f, "BreakSpeed = 6.5")]
    public void CountsAreRoundedWhereTheCodeRoundsThem(string page, string item, float given, string saved)
    {
        // Reloads the level so each case starts with no take.
        TestGame.Level();
        // The value stays in place only inside this using block. For example, Punches To Ragdoll
        // 3.4 is stored as 3.0 and Melee Hits 4.6 as 5.0, while Running Boost 2.3 is kept as
        // given.
        using (TestGame.Setting(page, item, given))
            Assert.Contains("\n" + saved + "\n", Prefs(TestGame.Folder));
    }

    [Fact]
    public void BoneIsSavedAsTextAndBrokenOnTheNearestClone()
    {
        TestGame.Level();
        var body = TestGame.RecordAndPlay(2f);
        using (TestGame.Setting("Broken Bones", "Bone", BonePart.LeftArm))
        {
            // One press moves the choice from LeftArm to RightArm, and the new choice is saved at
            // once.
            TestGame.Press(Clones + "/Broken Bones", "Bone");
            Assert.Contains("\nBreakChoice = \"RightArm\"\n", Prefs(TestGame.Folder));
            TestGame.Press(Clones + "/Broken Bones", "Break It On Nearest Clone");
            // Broken is a bit mask with one bit per part, so exactly the RightArm bit must be set.
            Assert.Equal(1 << BrokenBones.PartOf(BonePart.RightArm), body.Broken);
        }
    }

    [Fact]
    public void EnabledOffRemovesTheBodiesAndClonesBlockYouRebuildsThem()
    {
        var game = TestGame.Level();
        var body = TestGame.RecordAndPlay(2f);
        // An empty page name means the item sits on the Timeline Clones page itself. Switching
        // Clones Block You on drops the existing body at once.
        using (TestGame.Setting("", "Clones Block You", true))
        {
            Assert.Empty(body.Boxes);
            Assert.Empty(TestGame.Bodies());
            // After a second of frames a new body is built, which is a different object from the
            // old one.
            game.Run(1f);
            var rebuilt = Assert.Single(TestGame.Bodies());
            Assert.NotSame(body, rebuilt);
            using (TestGame.Setting("", "Enabled", false))
            {
                // With Enabled off, bodies are removed and stay gone while frames run.
                Assert.Empty(TestGame.Bodies());
                game.Run(1f);
                Assert.Empty(TestGame.Bodies());
            }
        }
    }
}

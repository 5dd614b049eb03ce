/*
 * Runs the launcher as a separate process in fresh game folders. Alone, it must log its startup
 * hooks, show its menu pages nested under Timeline Colliders and write both preference sections.
 * When launched beside the IxvaVel melon, it must say it stays off and leave no pages, startup
 * lines, data folder or preference section behind.
 */
using System.IO;
using Xunit;

namespace TimelineColliders.Tests;

public class StartTests
{
    [Fact]
    public void ModStartsBesideBoneLibAndTimeline()
    {
        var folder = TestGame.NewFolder();
        var output = TestGame.Launch(folder, "--seconds", "20");
        Assert.Contains("[startup] hook clones-ragdoll-playback", output);
        Assert.Contains("Hook ready: scars-attack", output);
        // A regex, so the brackets are escaped; the clone page must directly follow its parent
        // page.
        Assert.Matches(@"\[Page\] Timeline Colliders\n    \[Page\] Timeline Clones\n", output);
        Assert.Contains("    [Page] Problems\n", output);
        var prefs = File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"));
        Assert.Contains("[TimelineClones]", prefs);
        Assert.Contains("[IxvaVel]", prefs);
    }

    [Fact]
    public void ModStaysOffBesideThePack()
    {
        var folder = TestGame.NewFolder();
        // "--melon IxvaVel" loads that melon into the same launch.
        var output = TestGame.Launch(folder, "--melon", "IxvaVel", "--seconds", "12");
        Assert.Contains("Timeline Colliders stays off", output);
        Assert.DoesNotContain("[Page] Timeline Colliders", output);
        Assert.DoesNotContain("[startup]", output);
        Assert.False(Directory.Exists(Path.Combine(folder, "UserData", "IxvaVel")));
        Assert.DoesNotContain("[TimelineClones]", File.ReadAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg")));
    }
}

// Problems: every report is listed on BoneMenu > Timeline Colliders > Problems; a severe one pops up once per level as
// a panel drawn with the mod's pixel font and a notification; the page shows the panel again.
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.StandIn;
using UnityEngine;
using Wiggles;
using Xunit;

namespace TimelineColliders.Tests;

public class ProblemsTests
{
    [Fact]
    public void ProblemsAreListedAndASevereOnePopsUpOncePerLevel()
    {
        var folder = TestGame.NewFolder();
        TestGame.Launch(folder, "--seconds", "1", "--at", "0", "Timeline Colliders:Safe Mode (next launch)");
        // A melon named BoneLib at version 1.0.0, registered before the others, is the BoneLib the mod finds.
        var output = TestGame.Launch(folder, "--melon", "BoneLib", "--seconds", "4",
            "--at", "3", "Timeline Colliders/Problems:Show problem panel again");
        Assert.Contains("\n      [Function] [Safe Mode] Safe Mode is ON: all Timeline Colliders features are off.", output);
        Assert.Contains("\n      [Function] [BoneLib] BoneLib 1.0.0 is too old. Install BoneLib 3.2.0+", output);
        var popups = Regex.Matches(output, @"\[Notification 10s\] Timeline Colliders: problem found: Safe Mode is ON").Select(m => m.Index).ToList();
        Assert.Equal(2, popups.Count);
        Assert.InRange(output.IndexOf("Pressing Timeline Colliders/Problems > Show problem panel again"), popups[0], popups[1]);
    }

    [Fact]
    public void AReportMadeTwiceIsListedOnceAndThePanelDrawsTheText()
    {
        var game = TestGame.Level();
        Diagnostics.Report("Test", "The same problem, reported twice");
        Diagnostics.Report("Test", "The same problem, reported twice");
        Assert.Single(Menu.FindPage("Timeline Colliders/Problems").Elements, e => e.Name == "[Test] The same problem, reported twice");
        Assert.Single(Regex.Matches(TestGame.Log, Regex.Escape("PROBLEM [Test] The same problem, reported twice")));

        var sent = Notices.Sent.Count;
        TestGame.Press("Timeline Colliders/Problems", "Show problem panel again");
        game.Frame();
        Assert.Equal(sent + 1, Notices.Sent.Count);
        var panel = GameObject.Find("IxvaVel_Problems");
        Assert.NotNull(panel);
        Assert.Null(panel.GetComponent<Collider>());
        var head = BoneLib.Player.Head;
        Assert.True(Vector3.Dot(panel.transform.position - head.position, head.forward) > 1f, "the panel is in front of the head");

        var material = panel.GetComponent<MeshRenderer>().sharedMaterial;
        var texture = (Texture2D)(material.GetTexture("_MainTex") ?? material.GetTexture("_BaseMap"));
        var px = texture.GetPixels32();
        // The title starts 15 px from the left at row 10, three pixels per font pixel: a 'T' (bar, then a stem in
        // the middle column), then an 'I' (a short bar over a stem).
        bool Lit(int x, int y) => px[(texture.height - 1 - y) * texture.width + x].r == 255;
        Assert.True(Lit(15, 10) && Lit(29, 12) && Lit(21, 20) && Lit(23, 30), "the T");
        Assert.False(Lit(18, 20) || Lit(26, 20) || Lit(22, 31), "beside and below the T's stem");
        Assert.True(Lit(36, 10) && Lit(44, 12) && Lit(40, 20) && Lit(37, 28), "the I");
        Assert.False(Lit(33, 10) || Lit(36, 20) || Lit(45, 10), "beside the I");

        game.Run(20.5f);
        Assert.Null(GameObject.Find("IxvaVel_Problems"));
    }
}

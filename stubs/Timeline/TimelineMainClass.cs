// Stand-in for Timeline: the melon: holds the world player, drives it every frame and gives the user a BoneMenu page
// "Timeline" with Record, Stop, Play, Save and Load.
using BoneLib.BoneMenu;
using MelonLoader;
using Timeline.Core;
using Timeline.WorldRecording;
using UnityEngine;

[assembly: MelonInfo(typeof(Timeline.TimelineMainClass), "Timeline", "1.0.0", "Timeline stand-in")]

namespace Timeline
{
    public class TimelineMainClass : MelonMod
    {
        public static TimelineHolder timelineHolder;

        public override void OnInitializeMelon()
        {
            timelineHolder = new TimelineHolder { worldPlayer = new WorldPlayer() };
        }

        public override void OnLateInitializeMelon()
        {
            Page page = Page.Root.CreatePage("Timeline", new Color(0.3f, 0.8f, 1f));
            page.CreateFunction("Record", Color.red, () => World?.Record());
            page.CreateFunction("Stop", Color.white, () => World?.Stop());
            page.CreateFunction("Play", Color.green, () => World?.Play());
            page.CreateFunction("Save", Color.yellow, () => World?.Save());
            page.CreateFunction("Load", Color.yellow, () => World?.Load());
        }

        private static WorldPlayer World => timelineHolder != null ? timelineHolder.worldPlayer : WorldPlayer.Instance;

        public override void OnUpdate() => World?.Update();

        public override void OnApplicationQuit() => World?.Stop();
    }
}

namespace Timeline.Core
{
    /// <summary>What the melon holds: its world player.</summary>
    public class TimelineHolder
    {
        public WorldPlayer worldPlayer;
    }
}

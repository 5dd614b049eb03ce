// Stand-in for BoneLib: the parts the launcher and tests play (BoneLib.StandIn): loading and unloading a level,
// working the BoneMenu by page path and element name, printing the menu tree, and the notifications sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;

namespace BoneLib.StandIn
{
    public static class Levels
    {
        /// <summary>Raises Hooking.OnLevelLoading, points Player at the rig, then raises Hooking.OnLevelLoaded.</summary>
        public static void Load(string title, RigManager rig, string barcode = null)
        {
            var level = new LevelInfo(title, barcode);
            Player.Set(null);
            Hooking.RaiseLevelLoading(level);
            Player.Set(rig);
            Hooking.RaiseLevelLoaded(level);
        }

        /// <summary>Leaves the level: every Player member becomes null.</summary>
        public static void Unload() => Player.Set(null);
    }

    /// <summary>The BoneMenu worked by path: pages are named from the root page down, separated by '/'.</summary>
    public static class Menu
    {
        /// <summary>The page at the path ("" or null: the root page); each step is the first sub-page of that name.</summary>
        public static Page FindPage(string path)
        {
            var page = Page.Root;
            if (string.IsNullOrEmpty(path)) return page;
            foreach (var step in path.Split('/'))
            {
                var link = page.Elements.FirstOrDefault(e => e.Kind == MenuElementKind.Page && e.Name == step);
                if (link == null)
                    throw new KeyNotFoundException($"BoneMenu page \"{page.Name}\" has no page \"{step}\" (it has: "
                        + string.Join(", ", page.Elements.Where(e => e.Kind == MenuElementKind.Page).Select(e => "\"" + e.Name + "\"")) + ").");
                page = link.SubPage;
            }
            return page;
        }

        /// <summary>The first element of that name on the page at the path, e.g.
        /// Find("Timeline Colliders/Timeline Clones/Gore", "Gore Volume").</summary>
        public static MenuElement Find(string pagePath, string name)
        {
            var page = FindPage(pagePath);
            return page.Elements.FirstOrDefault(e => e.Name == name)
                ?? throw new KeyNotFoundException($"BoneMenu page \"{pagePath}\" has no element \"{name}\" (it has: "
                    + string.Join(", ", page.Elements.Select(e => "\"" + e.Name + "\"")) + ").");
        }

        /// <summary>The whole tree from the root page, two spaces per level, each element with its kind and value.</summary>
        public static void Print(TextWriter writer)
        {
            writer.WriteLine("[Page] " + Page.Root.Name);
            Print(writer, Page.Root, 1);
        }

        private static void Print(TextWriter writer, Page page, int depth)
        {
            foreach (var element in page.Elements)
            {
                writer.WriteLine(new string(' ', depth * 2) + element);
                if (element.SubPage != null) Print(writer, element.SubPage, depth + 1);
            }
        }
    }

    /// <summary>The notifications sent through Notifier.Send, oldest first.</summary>
    public static class Notices
    {
        private static readonly List<Notification> All = new();

        public static IReadOnlyList<Notification> Sent => All.AsReadOnly();

        public static void Clear() => All.Clear();

        internal static void Add(Notification notification) => All.Add(notification);
    }
}

// Stand-in for BoneLib: the BoneMenu tree. A page holds its elements in order (sub-pages, bools, floats, ints, enums,
// functions); each element keeps its name, colour, current value and callback (see BoneLib.StandIn.MenuElement).
using System;
using System.Collections.Generic;
using BoneLib.StandIn;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Page
    {
        private static Page _root;
        private readonly List<MenuElement> _elements = new();

        internal Page(string name, Color color, Page parent)
        {
            Name = name;
            Color = color;
            Parent = parent;
        }

        /// <summary>The menu's main page.</summary>
        public static Page Root => _root ??= new Page("BoneMenu", Color.white, null);

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public IReadOnlyList<MenuElement> Elements => _elements.AsReadOnly();

        /// <summary>A new sub-page, shown on this page as a link element.</summary>
        public Page CreatePage(string name, Color color)
        {
            var page = new Page(name, color, this);
            _elements.Add(MenuElement.Link(this, page));
            return page;
        }

        public MenuElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(MenuElement.Bool(this, name, color, startValue, callback));

        public MenuElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue,
            Action<float> callback) =>
            Add(MenuElement.Float(this, name, color, startValue, increment, minValue, maxValue, callback));

        public MenuElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue,
            Action<int> callback) =>
            Add(MenuElement.Int(this, name, color, startValue, increment, minValue, maxValue, callback));

        public MenuElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
            Add(MenuElement.Enum(this, name, color, startValue, callback));

        public MenuElement CreateFunction(string name, Color color, Action callback) =>
            Add(MenuElement.Function(this, name, color, callback));

        /// <summary>Takes every element (and sub-page link) off this page.</summary>
        public void RemoveAll() => _elements.Clear();

        internal static void ResetRoot() => _root = null;

        private MenuElement Add(MenuElement element)
        {
            _elements.Add(element);
            return element;
        }
    }
}

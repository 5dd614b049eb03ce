// Stand-in for BoneLib: one BoneMenu element (sub-page link, bool, float, int, enum or function) with its value and
// callback, changed the way the in-game menu changes it (BoneLib.StandIn, for the launcher and tests).
using System;
using System.Globalization;
using BoneLib.BoneMenu;
using UnityEngine;

namespace BoneLib.StandIn
{
    public enum MenuElementKind { Page, Bool, Float, Int, Enum, Function }

    public sealed class MenuElement
    {
        private float _fStep, _fMin, _fMax;
        private int _iStep, _iMin, _iMax;

        private MenuElement(MenuElementKind kind, Page owner, string name, Color color, Delegate callback)
        {
            Kind = kind;
            Owner = owner;
            Name = name;
            Color = color;
            Callback = callback;
        }

        public MenuElementKind Kind { get; }
        public string Name { get; }
        public Color Color { get; }
        /// <summary>The page the element is on.</summary>
        public Page Owner { get; }
        /// <summary>The page a Page element opens; null for the other kinds.</summary>
        public Page SubPage { get; private set; }
        /// <summary>Action&lt;bool/float/int/Enum&gt; or Action (function); null for a page link.</summary>
        public Delegate Callback { get; }
        /// <summary>The current bool, float, int or Enum; null for pages and functions.</summary>
        public object Value { get; private set; }
        /// <summary>Step, minimum and maximum of a float (as float) or int (as int) element; null for the other kinds.</summary>
        public object Increment => Kind == MenuElementKind.Float ? _fStep : Kind == MenuElementKind.Int ? _iStep : null;
        public object MinValue => Kind == MenuElementKind.Float ? _fMin : Kind == MenuElementKind.Int ? _iMin : null;
        public object MaxValue => Kind == MenuElementKind.Float ? _fMax : Kind == MenuElementKind.Int ? _iMax : null;

        /// <summary>The value as the menu shows it ("" for pages and functions).</summary>
        public string ValueText => Value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            int i => i.ToString(CultureInfo.InvariantCulture),
            System.Enum e => e.ToString(),
            _ => "",
        };

        internal static MenuElement Link(Page owner, Page page) =>
            new(MenuElementKind.Page, owner, page.Name, page.Color, null) { SubPage = page };

        internal static MenuElement Bool(Page owner, string name, Color color, bool start, Action<bool> callback) =>
            new(MenuElementKind.Bool, owner, name, color, callback) { Value = start };

        internal static MenuElement Float(Page owner, string name, Color color, float start, float step, float min, float max,
            Action<float> callback) =>
            new(MenuElementKind.Float, owner, name, color, callback) { Value = start, _fStep = step, _fMin = min, _fMax = max };

        internal static MenuElement Int(Page owner, string name, Color color, int start, int step, int min, int max,
            Action<int> callback) =>
            new(MenuElementKind.Int, owner, name, color, callback) { Value = start, _iStep = step, _iMin = min, _iMax = max };

        internal static MenuElement Enum(Page owner, string name, Color color, System.Enum start, Action<System.Enum> callback) =>
            new(MenuElementKind.Enum, owner, name, color, callback)
            { Value = start ?? throw new ArgumentNullException(nameof(start), "An enum element needs a start value.") };

        internal static MenuElement Function(Page owner, string name, Color color, Action callback) =>
            new(MenuElementKind.Function, owner, name, color, callback);

        /// <summary>A click: a function runs, a bool toggles, an enum goes to its next value, a float or int goes up one
        /// step (clamped); a page link does nothing here (see Menu.FindPage).</summary>
        public void Press()
        {
            switch (Kind)
            {
                case MenuElementKind.Function: Run(); break;
                case MenuElementKind.Page: break;
                default: Increase(); break;
            }
        }

        /// <summary>The right arrow: a float or int goes up by its increment, clamped to its maximum; an enum goes to the
        /// next value of its type (after the last comes the first); a bool toggles. Then the callback gets the new value.</summary>
        public void Increase() => Step(+1);

        /// <summary>The left arrow: down by the increment, clamped to the minimum; the previous enum value; a bool toggles.</summary>
        public void Decrease() => Step(-1);

        /// <summary>Sets the value directly (a float or int is clamped to its range; text is parsed), then calls the
        /// callback with it. Accepts bool, numbers, an Enum of the element's type, or text.</summary>
        public void SetValue(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var text = value as string;
            switch (Kind)
            {
                case MenuElementKind.Bool:
                    Change(text != null ? bool.Parse(text.Trim()) : Convert.ToBoolean(value, CultureInfo.InvariantCulture));
                    break;
                case MenuElementKind.Float:
                    var f = text != null ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                        : Convert.ToSingle(value, CultureInfo.InvariantCulture);
                    Change(ClampF(f));
                    break;
                case MenuElementKind.Int:
                    var i = text != null ? long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture)
                        : Convert.ToInt64(value, CultureInfo.InvariantCulture);
                    Change(ClampI(i));
                    break;
                case MenuElementKind.Enum:
                    var type = Value.GetType();
                    if (text != null) Change((System.Enum)System.Enum.Parse(type, text.Trim()));
                    else if (value.GetType() == type) Change(value);
                    else if (value is System.Enum) throw new ArgumentException($"{Name} holds a {type.Name}, not a {value.GetType().Name}.");
                    else Change((System.Enum)System.Enum.ToObject(type, value));
                    break;
                default:
                    throw new InvalidOperationException($"{Kind} element \"{Name}\" has no value.");
            }
        }

        public override string ToString() => Kind switch
        {
            MenuElementKind.Float or MenuElementKind.Int => $"[{Kind}] {Name} = {ValueText} ({Num(MinValue)}..{Num(MaxValue)}, step {Num(Increment)})",
            MenuElementKind.Bool or MenuElementKind.Enum => $"[{Kind}] {Name} = {ValueText}",
            _ => $"[{Kind}] {Name}",
        };

        private static string Num(object n) => Convert.ToString(n, CultureInfo.InvariantCulture);

        private void Step(int direction)
        {
            switch (Kind)
            {
                case MenuElementKind.Bool: Change(!(bool)Value); break;
                case MenuElementKind.Float: Change(ClampF((float)Value + direction * _fStep)); break;
                case MenuElementKind.Int: Change(ClampI((long)(int)Value + (long)direction * _iStep)); break;
                case MenuElementKind.Enum: Change(NextEnum((System.Enum)Value, direction)); break;
                default: throw new InvalidOperationException($"{Kind} element \"{Name}\" has no value to step.");
            }
        }

        private float ClampF(float v) => Math.Min(Math.Max(v, _fMin), _fMax);

        private int ClampI(long v) => (int)Math.Min(Math.Max(v, _iMin), _iMax);

        private static System.Enum NextEnum(System.Enum current, int direction)
        {
            var values = System.Enum.GetValues(current.GetType());
            var at = Array.IndexOf(values, current);
            for (var n = 1; n <= values.Length; n++)
            {
                var next = (System.Enum)values.GetValue(((at + direction * n) % values.Length + values.Length) % values.Length);
                if (!next.Equals(current)) return next;
            }
            return current;
        }

        private void Change(object value)
        {
            Value = value;
            try
            {
                switch (Callback)
                {
                    case Action<bool> b: b((bool)value); break;
                    case Action<float> f: f((float)value); break;
                    case Action<int> i: i((int)value); break;
                    case Action<System.Enum> e: e((System.Enum)value); break;
                }
            }
            catch (Exception e) { BoneLibMod.Log.Error($"BoneMenu \"{Name}\" callback failed: {e}"); }
        }

        private void Run()
        {
            try { (Callback as Action)?.Invoke(); }
            catch (Exception e) { BoneLibMod.Log.Error($"BoneMenu \"{Name}\" callback failed: {e}"); }
        }
    }
}

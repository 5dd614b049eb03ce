// Stand-in for UnityEngine: UnityEngine.XR, the input devices at the XR nodes, whose feature values are what the
// launcher or a test set through UnityEngine.StandIn.XRInput. A node with no values is no device (isValid false).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.XR
{
    public enum XRNode
    {
        LeftEye = 0,
        RightEye = 1,
        CenterEye = 2,
        Head = 3,
        LeftHand = 4,
        RightHand = 5,
        GameController = 6,
        TrackingReference = 7,
        HardwareTracker = 8,
    }

    /// <summary>A named input feature whose value is of type T.</summary>
    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string usageName) { name = usageName; }

        public string name { get; }
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<Vector2> primary2DAxis = new("Primary2DAxis");
        public static InputFeatureUsage<float> trigger = new("Trigger");
        public static InputFeatureUsage<float> grip = new("Grip");
        public static InputFeatureUsage<bool> triggerButton = new("TriggerButton");
        public static InputFeatureUsage<bool> primaryButton = new("PrimaryButton");
        public static InputFeatureUsage<bool> primary2DAxisClick = new("Primary2DAxisClick");
        public static InputFeatureUsage<bool> secondaryButton = new("SecondaryButton");
    }

    public struct InputDevice
    {
        private readonly XRNode m_Node;
        private readonly bool m_Bound;

        internal InputDevice(XRNode node) { m_Node = node; m_Bound = true; }

        /// <summary>A device is there while its node has any feature values.</summary>
        public bool isValid => m_Bound && XRInput.HasValues(m_Node);

        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage.name, out value);

        private bool TryGet<T>(string usage, out T value)
        {
            value = default;
            return m_Bound && XRInput.TryGet(m_Node, usage, out value);
        }
    }

    public static class InputDevices
    {
        public static InputDevice GetDeviceAtXRNode(XRNode node) => new(node);
    }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.XR;

    /// <summary>Stand-in only: the XR controllers' feature values, as the launcher or a test sets them.</summary>
    public static class XRInput
    {
        private static readonly Dictionary<XRNode, Dictionary<string, object>> s_Values = new();

        /// <summary>
        /// Sets a feature value at a node, by usage name ("Trigger", "primary2DAxis"... case does not matter): a
        /// Vector2 for primary2DAxis, a number for trigger and grip, a bool for the buttons. A null value removes it.
        /// </summary>
        public static void Set(XRNode node, string usageName, object value)
        {
            if (string.IsNullOrEmpty(usageName)) throw new ArgumentException("A usage name is needed", nameof(usageName));
            lock (s_Values)
            {
                if (!s_Values.TryGetValue(node, out var values))
                    s_Values[node] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (value == null) values.Remove(usageName);
                else values[usageName] = value;
                if (values.Count == 0) s_Values.Remove(node);
            }
        }

        /// <summary>Removes every value at every node: no devices.</summary>
        public static void Clear()
        {
            lock (s_Values) s_Values.Clear();
        }

        internal static bool HasValues(XRNode node)
        {
            lock (s_Values) return s_Values.ContainsKey(node);
        }

        internal static bool TryGet<T>(XRNode node, string usage, out T value)
        {
            value = default;
            object raw;
            lock (s_Values)
                if (usage == null || !s_Values.TryGetValue(node, out var values) || !values.TryGetValue(usage, out raw)) return false;
            switch (raw)
            {
                case T typed:
                    value = typed;
                    return true;
                case IConvertible convertible when typeof(T) == typeof(float) || typeof(T) == typeof(bool):
                    value = (T)convertible.ToType(typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                default:
                    return false;
            }
        }
    }
}

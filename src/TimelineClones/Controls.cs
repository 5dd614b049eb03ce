/*
 * Reads both hands into two static HandState snapshots on each Sample call. For each hand it
 * prefers Unity XR device features and falls back to the game's controller API only when no valid
 * device is found at that node.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.XR;

namespace TimelineClones;

/// <summary>Direct XR input: this talks to the devices itself, with the Marrow controller as a fallback.</summary>
internal static class Controls
{
    /// <summary>
    /// One hand's buttons and stick for a single sample; a default value reads as all released and
    /// centred.
    /// </summary>
    internal struct HandState
    {
        public Vector2 Stick;
        public bool Trigger;
        public bool Primary;
        public bool Secondary;
        public bool Grip;
        public float GripAxis;
        public bool StickClick;
    }

    /// <summary>
    /// Overwritten whole on each Sample, so readers see the last sample until the next call.
    /// </summary>
    internal static HandState Left, Right;

    internal static void Sample()
    {
        Left = Read(XRNode.LeftHand, Player.LeftController);
        Right = Read(XRNode.RightHand, Player.RightController);
    }

    /// <summary>
    /// Exceptions are swallowed. Fields read before a throw keep their values, and because found is
    /// already set by then, a throw inside the device branch also skips the fallback.
    /// </summary>
    private static HandState Read(XRNode node, BaseController controller)
    {
        var hand = new HandState();
        var found = false;
        try
        {
            var device = InputDevices.GetDeviceAtXRNode(node);
            if (device.isValid)
            {
                found = true;
                if (device.TryGetFeatureValue(CommonUsages.primary2DAxis, out var stick)) hand.Stick = stick;
                // An analogue trigger above 0.6 counts as pressed, and the digital button is OR'ed
                // in after it, so either source can set Trigger.
                if (device.TryGetFeatureValue(CommonUsages.trigger, out var trigger)) hand.Trigger = trigger > 0.6f;
                if (device.TryGetFeatureValue(CommonUsages.triggerButton, out var triggerButton)) hand.Trigger |= triggerButton;
                if (device.TryGetFeatureValue(CommonUsages.primaryButton, out var primary)) hand.Primary = primary;
                if (device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out var click)) hand.StickClick = click;
                if (device.TryGetFeatureValue(CommonUsages.secondaryButton, out var secondary)) hand.Secondary = secondary;
                // GripAxis keeps the raw value; Grip becomes true only above 0.7.
                if (device.TryGetFeatureValue(CommonUsages.grip, out var grip))
                {
                    hand.GripAxis = grip;
                    hand.Grip = grip > 0.7f;
                }
            }
        }
        catch (Exception) { }

        // The fallback fills only Stick, Trigger, Primary and Secondary, so Grip, GripAxis and
        // StickClick stay false or zero.
        if (!found && controller != null)
        {
            try
            {
                hand.Stick = controller.GetThumbStickAxis();
                hand.Trigger = controller.GetPrimaryInteractionButton();
                hand.Primary = controller.GetAButton();
                hand.Secondary = controller.GetBButton();
            }
            catch (Exception) { }
        }

        return hand;
    }
}

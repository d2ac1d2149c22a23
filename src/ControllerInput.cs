/*
 * Picks one hand's grip, tracking state and rotation from whichever source answers first: the
 * Marrow controller if it is connected, then the Unity XR device if it reports a rotation, then
 * the player's controller object. Each source's rotation is converted to a System.Numerics
 * quaternion.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityEngine.XR;
using WristRewind.Core;
using XRDevices = UnityEngine.XR.InputDevices;

namespace WristRewind;

internal static class ControllerInput
{
    public static ControlInput Read(bool right, bool held)
    {
        var xr = MarrowGame.xr;
        var marrow = xr is null ? null : right ? xr.RightController : xr.LeftController;

        // A connected Marrow controller takes priority, and its values are used unchanged.
        if (marrow is not null && marrow.IsConnected)
        {
            return ControlInput.Create(InputSource.Marrow, marrow.Grip, marrow.GripButton, marrow.IsTracking, Convert(marrow.Rotation), held);
        }

        var device = XRDevices.GetDeviceAtXRNode(right ? XRNode.RightHand : XRNode.LeftHand);
        var player = right ? Player.RightController : Player.LeftController;
        var gripValue = 0.0f;
        var tracked = false;
        // Uses the XR grip axis when the device is valid and reports one; otherwise the player's
        // secondary interaction axis; otherwise 0.
        var force = device.isValid && device.TryGetFeatureValue(CommonUsages.grip, out gripValue) ? gripValue : player == null ? 0.0f : player.GetSecondaryInteractionButtonAxis();
        var pressed = device.isValid && device.TryGetFeatureValue(CommonUsages.gripButton, out var button) && button;
        var hasTracking = device.isValid && device.TryGetFeatureValue(CommonUsages.isTracked, out tracked);

        if (device.isValid && device.TryGetFeatureValue(CommonUsages.deviceRotation, out var rotation))
        {
            // A device that does not report isTracked is counted as tracked.
            return ControlInput.Create(InputSource.UnityXR, force, pressed, !hasTracking || tracked, Convert(rotation), held);
        }

        // Runs only when no Marrow controller object exists. A disconnected Marrow controller
        // falls through to default instead.
        if (marrow is null && player != null && player.gameObject.activeInHierarchy)
        {
            var gripForce = player.GetGripForce();
            var secondary = player.GetSecondaryInteractionButton();
            var transform = player.transform;
            // Whichever is stronger wins, for example force 0.2 and grip force 0.7 gives 0.7.
            return ControlInput.Create(InputSource.Controller, MathF.Max(force, gripForce), secondary, true, Convert(transform.rotation), held);
        }

        return default;
    }

    private static System.Numerics.Quaternion Convert(Quaternion value) => new(value.x, value.y, value.z, value.w);
}

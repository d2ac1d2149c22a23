/*
 * Normalizes one frame of raw input: the axis is clamped to 0..1 or forced to 1 by the button, and
 * an invalid rotation becomes identity and clears Tracked.
 */
using System.Numerics;

namespace WristRewind.Core;

internal enum InputSource
{
    None,
    Marrow,
    UnityXR,
    Controller,
    Keyboard
}

internal readonly record struct ControlInput(
    InputSource Source,
    float Axis,
    bool Grip,
    bool Tracked,
    Quaternion Rotation)
{
    public static ControlInput Create(InputSource source, float axis, bool button,
        bool tracked, Quaternion rotation, bool held)
    {
        axis = float.IsFinite(axis) ? Math.Clamp(axis, 0f, 1f) : 0;
        if (button) axis = 1f;
        bool validRotation = float.IsFinite(rotation.X) && float.IsFinite(rotation.Y)
            && float.IsFinite(rotation.Z) && float.IsFinite(rotation.W)
            && rotation.LengthSquared() is > 0.8f and < 1.2f;
        // Grip has hysteresis: an axis of 0.4 keeps an existing grip (threshold 0.3) but cannot
        // start one (0.55).
        return new ControlInput(source, axis, axis >= (held ? 0.3f : 0.55f),
            tracked && validRotation,
            validRotation ? Quaternion.Normalize(rotation) : Quaternion.Identity);
    }
}

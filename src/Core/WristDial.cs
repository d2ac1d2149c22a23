/*
 * Turns wrist twist into a signed, smoothed rate. Calibrate stores the starting pose; each Read
 * adds the roll about Z between consecutive poses, then applies deadzone, maximum, a squared curve
 * and speed. Bad poses, gaps over 0.25 s or implausibly fast jumps reset calibration.
 */
using System.Numerics;

namespace WristRewind.Core;

internal sealed class WristDial
{
    private Quaternion previous;
    private float roll, filtered;
    public bool Calibrated { get; private set; }
    public float Roll => roll;

    public bool Calibrate(Quaternion pose)
    {
        Reset();
        if (!Valid(pose)) return false;
        previous = Quaternion.Normalize(pose);
        Calibrated = true;
        return true;
    }

    public bool Read(Quaternion pose, float dt, float deadzone, float maximum, float speed,
        bool invert, out float rate)
    {
        rate = 0;
        if (!Calibrated || !Valid(pose) || !float.IsFinite(dt) || dt <= 0 || dt > 0.25f)
        {
            Reset();
            return false;
        }
        pose = Quaternion.Normalize(pose);
        var delta = Quaternion.Multiply(Quaternion.Inverse(previous), pose);
        // q and -q are one rotation; W >= 0 keeps the angle at most 180 degrees.
        if (delta.W < 0) delta = new Quaternion(-delta.X, -delta.Y, -delta.Z, -delta.W);
        previous = pose;
        float angle = 2f * MathF.Acos(Math.Clamp(delta.W, -1f, 1f)) * 180f / MathF.PI;
        if (angle > 65f && angle / dt > 1500f) { Reset(); return false; }
        if (MathF.Sqrt(delta.Z * delta.Z + delta.W * delta.W) < 0.2f) return false;
        roll += 2f * MathF.Atan2(delta.Z, delta.W) * 180f / MathF.PI;
        float signed = invert ? roll : -roll;
        // Example: deadzone 10, maximum 40, |roll| 25 gives magnitude 0.5 and a target of 0.25
        // times speed.
        float magnitude = Math.Clamp((MathF.Abs(signed) - deadzone) / MathF.Max(1f, maximum - deadzone), 0f, 1f);
        float target = MathF.CopySign(magnitude * magnitude * speed, signed);
        // Approaches the target with a 0.06 s time constant, but drops to 0 at once inside the
        // deadzone.
        filtered = magnitude == 0 ? 0 : filtered + (target - filtered) * (1f - MathF.Exp(-dt / 0.06f));
        rate = filtered;
        return true;
    }

    public void Reset()
    {
        Calibrated = false;
        roll = filtered = 0;
    }

    private static bool Valid(Quaternion q) =>
        float.IsFinite(q.X) && float.IsFinite(q.Y) && float.IsFinite(q.Z)
        && float.IsFinite(q.W) && q.LengthSquared() is > 0.8f and < 1.2f;
}

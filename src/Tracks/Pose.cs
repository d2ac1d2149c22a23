/*
 * Holds a transform's local position, rotation and scale, and writes a blend of two such poses
 * back.
 */
using UnityEngine;
namespace WristRewind.Tracks
{
    internal readonly record struct Pose(Vector3 Position, Quaternion Rotation, Vector3 Scale)
    {
        public static Pose Read(Transform t) => new(t.localPosition, t.localRotation, t.localScale);
        /// <summary>
        /// Unclamped, so a blend outside 0 to 1 extrapolates. For example, 1.5 overshoots b by half
        /// the step from a.
        /// </summary>
        public static void Apply(Transform t, Pose a, Pose b, float blend)
        {
            t.localPosition = Vector3.LerpUnclamped(a.Position, b.Position, blend);
            t.localRotation = Quaternion.SlerpUnclamped(a.Rotation, b.Rotation, blend);
            t.localScale = Vector3.LerpUnclamped(a.Scale, b.Scale, blend);
        }
    }
}

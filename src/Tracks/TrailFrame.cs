/*
 * Holds an optional array of trail points and an enabled flag.
 */
using UnityEngine;
namespace WristRewind.Tracks
{
    internal sealed record TrailFrame(Vector3[]? Points, bool Enabled);
}

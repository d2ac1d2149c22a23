/*
 * Draws a glowing clock-face sigil in front of the player's chosen hand while time control is
 * active. Update fades it in or out in about a sixth of a second and builds the LineRenderer
 * hierarchy through CreateWrist the first time it is needed. Each frame it then places the sigil
 * at the hand, spins the outer ring and the rune ring in opposite directions, pulses the colour
 * and turns the clock hand to show how far behind the present playback is. All lines share one
 * material, so setting its colour once per frame changes every line's tint and alpha together.
 * Dispose destroys the object and that material.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WristRewind;

/// <summary>Player-only hand sigil.</summary>
internal sealed class TimeEffects : IDisposable
{
  GameObject? wrist;
  Transform? outer, glyphs;
  LineRenderer? hand, sweep;
  Material? ink;
  /// <summary>
  /// phase is the outer ring's angle in degrees; fade runs from 0 to 1 and drives both scale and
  /// alpha.
  /// </summary>
  float phase, fade;

  public void Update(bool active, bool right, double behind, float speed)
  {
    var delta = Math.Clamp(Time.unscaledDeltaTime, 0, .1f);
    // At 6 per second a full fade takes about 0.17 s; delta is capped at 0.1, so a hitch moves
    // fade by at most 0.6.
    fade = Mathf.MoveTowards(fade, active ? 1 : 0, delta * 6);
    // Once fully faded, the sigil is hidden and all placement work is skipped.
    if (fade <= 0) { if (wrist) wrist.SetActive(false); return; }
    var body = right ? Player.RightHand : Player.LeftHand;
    // Nothing is created or shown until both the chosen hand and the head exist.
    if (!body || !Player.Head) return;
    if (!wrist) CreateWrist();
    wrist!.SetActive(true);
    wrist.transform.SetPositionAndRotation(body.transform.position + body.transform.forward * .13f, body.transform.rotation);
    wrist.transform.localScale = Vector3.one * (.8f + fade * .2f);
    // Near-zero speed idles at 12°/s; otherwise the ring turns -55° per second per unit of speed,
    // so speed -2 (rewinding) turns it at +110°/s and forward playback turns it the other way.
    phase += delta * (MathF.Abs(speed) < .02f ? 12 : -speed * 55);
    outer!.localRotation = Quaternion.Euler(0, 0, phase);
    glyphs!.localRotation = Quaternion.Euler(0, 0, -phase * .55f);
    // pulse swings between 0.76 and 1.0, so green runs from about 1.14 to 1.5, above 1 for a
    // bright glow; alpha carries the fade.
    var pulse = .88f + .12f * MathF.Sin(Time.unscaledTime * 3.5f);
    ink!.color = new Color(.22f * pulse, 1.5f * pulse, .48f * pulse, fade);
    // One full turn of the hand per 10 seconds behind: behind = 2.5 gives π/2, which points the
    // hand along +x.
    var clock = (float)(behind * Math.PI * 2 / 10);
    hand!.SetPosition(0, Vector3.zero);
    hand.SetPosition(1, new Vector3(MathF.Sin(clock) * .055f, MathF.Cos(clock) * .055f, 0));
    sweep!.SetPosition(0, Vector3.zero);
    // Using -phase in this sin/cos form matches the counter-clockwise Euler z rotation applied to
    // outer, so the sweep line stays aligned with the outer ring.
    sweep.SetPosition(1, new Vector3(MathF.Sin(-phase * Mathf.Deg2Rad) * .036f, MathF.Cos(-phase * Mathf.Deg2Rad) * .036f, 0));
  }

  Material Material()
  {
    // Tries Sprites/Default first, then the URP unlit shader, and throws if neither exists.
    var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit")
      ?? throw new InvalidOperationException("No time effect shader was found.");
    // Queue 3100 draws after the standard transparent queue of 3000. The following properties are
    // set only where the shader has them: no depth writes, culling off, a transparent surface, and
    // blend factors 5 and 10 (SrcAlpha, OneMinusSrcAlpha).
    var material = new Material(shader) { renderQueue = 3100 };
    if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
    if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
    if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1);
    if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", 5);
    if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", 10);
    material.SetOverrideTag("RenderType", "Transparent");
    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
    return material;
  }

  static GameObject Child(Transform parent, string name)
  {
    var child = new GameObject("WristRewind " + name);
    // worldPositionStays false keeps the new child at the parent's origin with no rotation of its
    // own.
    child.transform.SetParent(parent, false);
    return child;
  }

  LineRenderer Line(Transform parent, float width, Color color, params Vector3[] points)
  {
    var line = Child(parent, "sigil").AddComponent<LineRenderer>();
    // Points are local, so the whole sigil follows the wrist transform and the rotations of its
    // child rings.
    line.useWorldSpace = false;
    line.sharedMaterial = ink;
    line.widthMultiplier = width;
    line.startColor = line.endColor = color;
    line.numCapVertices = 2;
    line.numCornerVertices = 2;
    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    line.receiveShadows = false;
    line.positionCount = points.Length;
    for (var i = 0; i < points.Length; i++) line.SetPosition(i, points[i]);
    return line;
  }

  void Arc(Transform parent, float radius, float from, float to, float width, Color color, float z = 0)
  {
    // One point per 4 degrees plus one, with at least 3: a 360° arc gets 91 points, and the last
    // one lands on the first to close the ring.
    var count = Math.Max(3, (int)(MathF.Abs(to - from) / 4) + 1);
    var points = new Vector3[count];
    for (var i = 0; i < count; i++)
    {
      // Angles are measured clockwise from +y, the same convention the clock hand uses.
      var angle = Mathf.Lerp(from, to, i / (float)(count - 1)) * Mathf.Deg2Rad;
      points[i] = new Vector3(MathF.Sin(angle) * radius, MathF.Cos(angle) * radius, z);
    }
    Line(parent, width, color, points);
  }

  void CreateWrist()
  {
    ink = Material();
    wrist = new GameObject("WristRewind time sigil");
    outer = Child(wrist.transform, "outer ring").transform;
    glyphs = Child(wrist.transform, "runes").transform;
    var bright = new Color(.55f, 1, .65f, .95f);
    var shadow = new Color(.2f, 1, .5f, .45f);
    Arc(wrist.transform, .061f, 0, 360, .0018f, bright);
    Arc(wrist.transform, .067f, 0, 360, .0006f, shadow);
    Arc(outer, .099f, 0, 360, .0018f, bright);
    Arc(outer, .106f, 0, 360, .0007f, shadow);
    Arc(outer, .117f, 0, 360, .0012f, bright);
    // 48 ticks spaced 7.5° apart; every fourth tick (one each 30°) starts at 0.107 so it reaches
    // further in.
    for (var tick = 0; tick < 48; tick++)
    {
      var angle = tick * 7.5f * Mathf.Deg2Rad;
      var inner = (tick % 4 == 0 ? .107f : .112f);
      Line(outer, .0009f, bright, new Vector3(MathF.Sin(angle) * inner, MathF.Cos(angle) * inner, 0), new Vector3(MathF.Sin(angle) * .116f, MathF.Cos(angle) * .116f, 0));
    }
    for (var rune = 0; rune < 12; rune++)
    {
      var marker = Child(glyphs, "rune").transform;
      marker.localRotation = Quaternion.Euler(0, 0, rune * 30);
      // Alternate runes flip the slant of the short crossing stroke.
      var mirror = rune % 2 == 0 ? 1 : -1;
      Line(marker, .0011f, bright, new Vector3(-.005f, .075f, 0), new Vector3(.004f, .084f, 0), new Vector3(-.003f, .092f, 0), new Vector3(.005f, .089f, 0));
      Line(marker, .0007f, bright, new Vector3(-.006f * mirror, .087f, 0), new Vector3(.006f * mirror, .080f, 0));
    }
    // Two squares set 45° apart form an eight-pointed star.
    for (var axis = 0; axis < 2; axis++)
    {
      var square = Child(wrist.transform, "geometry").transform;
      square.localRotation = Quaternion.Euler(0, 0, axis * 45);
      Line(square, .0009f, shadow, new Vector3(-.043f, -.043f, 0), new Vector3(.043f, -.043f, 0), new Vector3(.043f, .043f, 0), new Vector3(-.043f, .043f, 0), new Vector3(-.043f, -.043f, 0));
    }
    Arc(wrist.transform, .009f, 0, 360, .0012f, bright);
    // hand and sweep are kept so Update can move their second point each frame; both start
    // pointing up.
    hand = Line(wrist.transform, .0014f, bright, Vector3.zero, Vector3.up * .055f);
    sweep = Line(wrist.transform, .0008f, shadow, Vector3.zero, Vector3.up * .036f);
  }

  public void Dispose()
  {
    if (wrist) Object.Destroy(wrist);
    if (ink) Object.Destroy(ink);
    wrist = null; ink = null; hand = sweep = null; outer = glyphs = null;
    fade = phase = 0;
  }
}

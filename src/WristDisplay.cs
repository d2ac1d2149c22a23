/*
 * Shows a floating text label above the chosen hand with the playback state, the speed and how
 * many seconds behind the present playback is. The TextMesh is created on the first visible update
 * and is hidden, not destroyed, when visibility turns off.
 */
using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WristRewind;

/// <summary>Player-only wrist indicator.</summary>
internal sealed class WristDisplay : IDisposable
{
  TextMesh? label;

  public void Update(bool visible, bool right, double behind, float speed, bool atPresent, bool atOldest)
  {
    if (!visible) { if (label) label!.gameObject.SetActive(false); return; }
    var hand = right ? Player.RightHand : Player.LeftHand;
    if (!hand || !Player.Head) return;
    if (!label)
    {
      var obj = new GameObject("WristRewind display");
      label = obj.AddComponent<TextMesh>();
      label.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
      label.GetComponent<MeshRenderer>().sharedMaterial = label.font!.material;
      label.fontSize = 44;
      label.characterSize = .002f;
      label.anchor = TextAnchor.MiddleCenter;
      label.alignment = TextAlignment.Center;
      label.richText = false;
    }
    label!.gameObject.SetActive(true);
    label.transform.position = hand.transform.position + Vector3.up * .12f;
    // The label's forward points away from the head along the view ray, the orientation in which a
    // TextMesh reads correctly to the viewer.
    label.transform.rotation = Quaternion.LookRotation(label.transform.position - Player.Head.position, Player.Head.up);
    // Limits take priority over direction: speed 1.5 at the present shows PRESENT, speed -2 at the
    // oldest frame shows HISTORY LIMIT, and any speed within ±0.02 shows PAUSED.
    var state = speed > .02f & atPresent ? "PRESENT" : speed < -.02f & atOldest ? "HISTORY LIMIT" : MathF.Abs(speed) < .02f ? "PAUSED" : speed < 0 ? "REWIND" : "FORWARD";
    // At a limit the speed shows as 0.0x, since playback cannot move further in that direction.
    var shown = speed > 0 & atPresent || speed < 0 & atOldest ? 0 : MathF.Abs(speed);
    label.text = $"{state}  {shown:0.0}x\n-{behind:0.00}s";
    // Cyan while rewinding, amber while going forward, white when paused.
    label.color = speed < -.02f ? new Color(.2f, .85f, 1) : speed > .02f ? new Color(1, .75f, .2f) : Color.white;
  }

  public void Dispose()
  {
    if (label) Object.Destroy(label!.gameObject);
    label = null;
  }
}

/*
 * Keeps the mod's options as MelonLoader preference entries in one category and exposes them as
 * properties. Numeric reads are clamped into a fixed range, and a non-finite stored value such as
 * NaN or infinity yields the default instead. Setters store the raw value, and Save writes the
 * category to its file.
 */
using MelonLoader;

namespace WristRewind;

internal sealed class Settings
   {
       readonly MelonPreferences_Category category;
       readonly MelonPreferences_Entry<bool> enabled, rightHand, invert, hud, magic, sound;
       readonly MelonPreferences_Entry<float> seconds, radius, speed, deadzone, soundVolume;

       public Settings()
       {
           category = MelonPreferences.CreateCategory("WristRewind");
           enabled = category.CreateEntry("Enabled", true);
           rightHand = category.CreateEntry("RightHand", false);
           invert = category.CreateEntry("InvertTwist", false);
           hud = category.CreateEntry("ShowWristDisplay", true);
           seconds = category.CreateEntry("HistorySeconds", 10f);
           radius = category.CreateEntry("RecordRadius", 100f);
           speed = category.CreateEntry("MaximumSpeed", 4f);
           deadzone = category.CreateEntry("DeadzoneDegrees", 8f);
           magic = category.CreateEntry("WristMagic", true);
           sound = category.CreateEntry("TimeSounds", true);
           soundVolume = category.CreateEntry("TimeSoundVolume", .35f);
       }

       public bool Enabled { get => enabled.Value; set => enabled.Value = value; }
       public bool RightHand { get => rightHand.Value; set => rightHand.Value = value; }
       public bool Invert { get => invert.Value; set => invert.Value = value; }
       public bool Hud { get => hud.Value; set => hud.Value = value; }
       /// <summary>
       /// Read-only here. A stored 30 reads as 20, and NaN reads as 10.
       /// </summary>
       public float Seconds => Clamp(seconds.Value, 2, 20, 10);
       public float Radius => Clamp(radius.Value, 10, 250, 100);
       /// <summary>
       /// The setter stores the value unclamped and clamping happens on read, so setting 20 reads
       /// back as 12.
       /// </summary>
       public float Speed { get => Clamp(speed.Value, .25f, 12, 4); set => speed.Value = value; }
       public float Deadzone => Clamp(deadzone.Value, 2, 25, 8);
       public bool Magic { get => magic.Value; set => magic.Value = value; }
       public bool Sound { get => sound.Value; set => sound.Value = value; }
       public float SoundVolume { get => Clamp(soundVolume.Value, 0f, 1f, .35f); set => soundVolume.Value = value; }

       public void Save() => category.SaveToFile(false);
       /// <summary>
       /// The finiteness check comes first because Math.Clamp returns NaN unchanged, since every
       /// comparison with NaN is false.
       /// </summary>
       static float Clamp(float value, float min, float max, float fallback) =>
           float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
   }

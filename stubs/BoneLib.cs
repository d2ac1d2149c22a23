// Stand-in for BoneLib, the game's modding library: the player's rig as the host program sets it
// up, the loading state, the three level events (raised by the host) and BoneMenu, whose pages
// keep their entries so the host can press them.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager? RigManager { get; set; }
        public static Transform? Head { get; set; }
        public static Hand? LeftHand { get; set; }
        public static Hand? RightHand { get; set; }
        public static BaseController? LeftController { get; set; }
        public static BaseController? RightController { get; set; }
        public static GameObject? GetObjectInHand(Hand? hand) => hand ? hand!.attachedObject : null;
    }

    public static class HelperMethods
    {
        internal static bool loading;
        public static bool IsLoading() => loading;
    }

    public readonly struct LevelInfo(string title)
    {
        public string title { get; } = title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo>? OnLevelLoading, OnLevelLoaded;
        public static event Action? OnLevelUnloaded;

        public static void RaiseLevelLoading(LevelInfo info)
        {
            HelperMethods.loading = true;
            OnLevelLoading?.Invoke(info);
        }

        public static void RaiseLevelLoaded(LevelInfo info)
        {
            HelperMethods.loading = false;
            OnLevelLoaded?.Invoke(info);
        }

        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element(string name, Color color)
    {
        public string ElementName { get; } = name;
        public Color ElementColor { get; } = color;
    }

    public sealed class FunctionElement(string name, Color color, Action callback) : Element(name, color)
    {
        public void Press() => callback();
    }

    public sealed class BoolElement(string name, Color color, bool value, Action<bool> callback) : Element(name, color)
    {
        public bool Value { get; private set; } = value;

        public void Press()
        {
            Value = !Value;
            callback(Value);
        }
    }

    /// <summary>Pressing steps the value by its increment, kept within its bounds.</summary>
    public sealed class FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : Element(name, color)
    {
        public float Value { get; private set; } = value;

        public void Press(bool increase)
        {
            Value = Math.Clamp(Value + (increase ? increment : -increment), min, max);
            callback(Value);
        }
    }

    public sealed class Page(string name, Color color) : Element(name, color)
    {
        /// <summary>The menu's root page; the host hands out a new one when the menu is rebuilt.</summary>
        public static Page? Root { get; set; }
        public List<Element> Elements { get; } = new();

        T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
    }
}

// Stand-in for Il2CppInterop, which wraps the game's native IL2CPP objects and arrays for managed
// code: here an array holds a managed copy, and an object's native pointer is a unique number that
// can no longer be read once the game has freed the object.
namespace Il2CppInterop.Runtime
{
    public sealed class ObjectCollectedException(string message) : Exception(message);
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        static long lastPointer;
        readonly IntPtr pointer = new(++lastPointer);
        bool collected;

        public IntPtr Pointer => collected ? throw new ObjectCollectedException("The native object has been freed.") : pointer;
        /// <summary>Frees the native object, as the game's garbage collector does.</summary>
        public void Collect() => collected = true;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T>(T[] items) where T : unmanaged
    {
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

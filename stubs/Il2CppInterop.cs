// Stand-in for Il2CppInterop, which wraps the game's native IL2CPP arrays for managed code: here the
// array simply holds a managed copy.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T>(T[] items) where T : unmanaged
    {
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

// Stand-in for the Unity.Collections package: the allocator labels the network buffers take.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent,
    }
}

namespace Unity.Collections
{
    // A block of values; here a plain managed array.
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;

        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }

        public int Length => items?.Length ?? 0;

        public T this[int index] => items[index];
    }
}

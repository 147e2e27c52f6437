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
    // A block of values; here only the type, which the RPC send parameters name.
    public struct NativeArray<T> where T : struct
    {
    }
}

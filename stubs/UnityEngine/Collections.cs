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

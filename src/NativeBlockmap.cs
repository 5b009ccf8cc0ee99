using System;
using System.Runtime.InteropServices;

/// <summary>
/// Owns one native blockmap handle. Dispose or the finalizer releases it, and only the first
/// release reaches DestroyBlockmap.
/// </summary>
public class NativeBlockmap : IDisposable
{
    private IntPtr nativePtr;

    // Native function declarations with DllImport attributes

    [DllImport("RTSNative")]
    private static extern IntPtr CreateBlockmap(int width, int height);

    [DllImport("RTSNative")]
    private static extern void DestroyBlockmap(IntPtr blockmap);

    [DllImport("RTSNative")]
    private static extern byte Blockmap_Get(IntPtr blockmap, int idx);

    [DllImport("RTSNative")]
    private static extern void Blockmap_Set(IntPtr blockmap, int idx, byte value);

    [DllImport("RTSNative")]
    private static extern void Blockmap_MarkBlockmap(IntPtr blockmap, int idx, int size, byte flags);

    [DllImport("RTSNative")]
    private static extern void Blockmap_UnmarkBlockmap(IntPtr blockmap, int idx, int size, byte flags);

    [DllImport("RTSNative")]
    private static extern bool Blockmap_IsBlockRestricted(IntPtr blockmap, int idx, int size, byte flags);

    public NativeBlockmap(int width, int height)
    {
        nativePtr = CreateBlockmap(width, height);
    }

    // Property to access and modify elements at index using flags
    public BlockMap.EBlockFlag this[int idx]
    {
        get
        {
            byte flagValue = Blockmap_Get(nativePtr, idx);
            // Only the low 8 bits of EBlockFlag cross the native boundary, in both directions.
            return (BlockMap.EBlockFlag)flagValue;
        }
        set
        {
            Blockmap_Set(nativePtr, idx, (byte)value);
        }
    }

    // Methods to mark and unmark blocks based on flags

    public void MarkBlockmap(int idx, int size, BlockMap.EBlockFlag flags)
    {
        Blockmap_MarkBlockmap(nativePtr, idx, size, (byte)flags);
    }

    public void UnmarkBlockmap(int idx, int size, BlockMap.EBlockFlag flags)
    {
        // Unlike Mark, this passes the bitwise complement of flags, truncated to a byte, so every
        // bit except the given flags is set.
        Blockmap_UnmarkBlockmap(nativePtr, idx, size, (byte)~(byte)flags);
    }

    public bool IsBlockRestricted(int idx, int size, BlockMap.EBlockFlag flags)
    {
        return Blockmap_IsBlockRestricted(nativePtr, idx, size, (byte)flags);
    }

    // Dispose method to release resources explicitly
    public void Dispose()
    {
        DisposeInternal();
        // The handle is already released, so the finalizer has nothing left to do.
        GC.SuppressFinalize(this);
    }

    // Internal method for disposing resources
    private void DisposeInternal()
    {
        if (nativePtr != IntPtr.Zero)
        {
            DestroyBlockmap(nativePtr);
            // Zeroing the handle makes a second Dispose a no-op instead of a second
            // DestroyBlockmap.
            nativePtr = IntPtr.Zero;
        }
    }

    // Finalizer to ensure proper cleanup even if Dispose is not called
    ~NativeBlockmap()
    {
        DisposeInternal();
    }
}

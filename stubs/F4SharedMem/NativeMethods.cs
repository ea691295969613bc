// Replacement for F4SharedMem's NativeMethods: opens a named shared-memory area read-only. On
// Windows that is the kernel's named file mapping; elsewhere, where named mappings do not exist,
// it is the file of that name under /dev/shm. Every call answers 0 (or false) on failure.
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace F4SharedMem.Win32;

public static class NativeMethods
{
    private const string SharedMemoryFolder = "/dev/shm";
    private static readonly ConcurrentDictionary<nint, MemoryMappedViewAccessor> Views = new();

    /// <summary>The access and inheritance flags are not used: the area is always opened read-only.</summary>
    public static nint OpenFileMapping(uint desiredAccess, bool inheritHandle, string name)
    {
        try
        {
            var mapping = OperatingSystem.IsWindows()
                ? MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read)
                : MemoryMappedFile.CreateFromFile(Path.Combine(SharedMemoryFolder, name), FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            return GCHandle.ToIntPtr(GCHandle.Alloc(mapping));
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>Zero bytes maps the whole area.</summary>
    public static unsafe nint MapViewOfFile(nint fileMappingObject, uint desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, nuint numberOfBytesToMap)
    {
        try
        {
            var mapping = (MemoryMappedFile)GCHandle.FromIntPtr(fileMappingObject).Target!;
            var accessor = mapping.CreateViewAccessor(((long)fileOffsetHigh << 32) | fileOffsetLow, (long)numberOfBytesToMap, MemoryMappedFileAccess.Read);
            byte* pointer = null;
            accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            var view = (nint)(pointer + accessor.PointerOffset);
            Views[view] = accessor;
            return view;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static bool UnmapViewOfFile(nint baseAddress)
    {
        if (!Views.TryRemove(baseAddress, out var accessor)) return false;
        accessor.SafeMemoryMappedViewHandle.ReleasePointer();
        accessor.Dispose();
        return true;
    }

    public static bool CloseHandle(nint handle)
    {
        var mapping = GCHandle.FromIntPtr(handle);
        ((MemoryMappedFile)mapping.Target!).Dispose();
        mapping.Free();
        return true;
    }
}

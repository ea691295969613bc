// Part of the Falcon BMS stand-in: one shared-memory area, made the way F4SharedMem's
// NativeMethods opens it: a named mapping on Windows, a file under /dev/shm elsewhere, removed
// again on Dispose.
using System.IO.MemoryMappedFiles;

namespace FalconBms;

internal sealed class SharedArea : IDisposable
{
    private readonly MemoryMappedFile _mapping;
    private readonly MemoryMappedViewAccessor _view;
    private readonly string? _path;

    public SharedArea(string name, int size)
    {
        if (OperatingSystem.IsWindows())
            _mapping = MemoryMappedFile.CreateNew(name, size);
        else
        {
            _path = Path.Combine("/dev/shm", name);
            _mapping = MemoryMappedFile.CreateFromFile(_path, FileMode.Create, null, size);
        }
        _view = _mapping.CreateViewAccessor();
    }

    public void Write(byte[] data) => _view.WriteArray(0, data, 0, data.Length);

    public void Dispose()
    {
        _view.Dispose();
        _mapping.Dispose();
        if (_path is not null) File.Delete(_path);
    }
}

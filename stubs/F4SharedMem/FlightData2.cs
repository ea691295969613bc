// Replacement for F4SharedMem's FlightData2: only the fields that the viewer reads, at the byte
// offsets of the Falcon BMS 4.38 layout (version 23, 1284 bytes), so that the real simulator's
// memory is still read right.
using System.Runtime.InteropServices;

namespace F4SharedMem.Headers;

[StructLayout(LayoutKind.Explicit, Size = 1284)]
public unsafe struct FlightData2
{
    [FieldOffset(76)] public int VersionNum2;

    /// <summary>Texture width and height.</summary>
    [FieldOffset(1040)] public fixed ushort RTT_size[2];

    /// <summary>Seven areas of left, top, right, bottom: HUD, PFL, DED, RWR, left MFD, right MFD, HMS.</summary>
    [FieldOffset(1044)] public fixed ushort RTT_area[28];

    [FieldOffset(1136)] public int BMSVersionMajor;
    [FieldOffset(1140)] public int BMSVersionMinor;
    [FieldOffset(1268)] public int desired_RTT_FPS;
}

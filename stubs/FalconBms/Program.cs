// Stand-in for Falcon BMS 4.38, not the simulator: a process named "Falcon BMS" that exports
// FalconSharedMemoryArea2 and the RTT texture the way shared/FALCON-LAYOUT.md describes them,
// with the left and right MFD areas each in a colour of its own and a bar that moves.
// Arguments: --fps 60 --version 4.37 --left 0,0,450,450 --right 512,0,962,450. Ctrl+C ends it.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using FalconBms;
using F4SharedMem.Headers;

const int TextureWidth = 1024;
const int TextureHeight = 512;
const int Pitch = TextureWidth * 4;
const int PixelStart = 128;
const int LeftMfdArea = 4;
const int RightMfdArea = 5;

var fps = 30;
var version = "4.38";
var left = new ushort[] { 0, 0, 450, 450 };
var right = new ushort[] { 512, 0, 962, 450 };
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--fps": fps = int.Parse(args[i + 1]); break;
        case "--version": version = args[i + 1]; break;
        case "--left": left = args[i + 1].Split(',').Select(ushort.Parse).ToArray(); break;
        case "--right": right = args[i + 1].Split(',').Select(ushort.Parse).ToArray(); break;
        default: throw new ArgumentException($"Unbekanntes Argument: {args[i]}");
    }

var versionParts = version.Split('.').Select(int.Parse).ToArray();
var flightData = new byte[Marshal.SizeOf<FlightData2>()];
WriteInt(flightData, nameof(FlightData2.VersionNum2), 23);
WriteInt(flightData, nameof(FlightData2.BMSVersionMajor), versionParts[0]);
WriteInt(flightData, nameof(FlightData2.BMSVersionMinor), versionParts[1]);
WriteInt(flightData, nameof(FlightData2.desired_RTT_FPS), fps);
var size = Offset(nameof(FlightData2.RTT_size));
BinaryPrimitives.WriteUInt16LittleEndian(flightData.AsSpan(size), TextureWidth);
BinaryPrimitives.WriteUInt16LittleEndian(flightData.AsSpan(size + 2), TextureHeight);
var areas = Offset(nameof(FlightData2.RTT_area));
for (var i = 0; i < 4; i++)
{
    BinaryPrimitives.WriteUInt16LittleEndian(flightData.AsSpan(areas + LeftMfdArea * 8 + i * 2), left[i]);
    BinaryPrimitives.WriteUInt16LittleEndian(flightData.AsSpan(areas + RightMfdArea * 8 + i * 2), right[i]);
}

// The texture: "DDS ", the 124-byte descriptor with height, width, pitch and bit count, then BGRA
// pixels from byte 128.
var texture = new byte[PixelStart + Pitch * TextureHeight];
"DDS "u8.CopyTo(texture);
BinaryPrimitives.WriteInt32LittleEndian(texture.AsSpan(4), 124);
BinaryPrimitives.WriteInt32LittleEndian(texture.AsSpan(12), TextureHeight);
BinaryPrimitives.WriteInt32LittleEndian(texture.AsSpan(16), TextureWidth);
BinaryPrimitives.WriteInt32LittleEndian(texture.AsSpan(20), Pitch);
BinaryPrimitives.WriteInt32LittleEndian(texture.AsSpan(88), 32);

using var flightDataArea = new SharedArea("FalconSharedMemoryArea2", flightData.Length);
using var textureArea = new SharedArea("FalconTexturesSharedMemoryArea", texture.Length);
flightDataArea.Write(flightData);

var running = true;
Console.CancelKeyPress += (_, eventArguments) =>
{
    eventArguments.Cancel = true;
    running = false;
};

for (var frame = 0; running; frame++)
{
    // Left MFD green, right MFD amber, each with a white bar that moves through its lower half.
    DrawArea(left, frame, 0x00, 0xC8, 0x00);
    DrawArea(right, frame, 0x00, 0xA0, 0xFF);
    textureArea.Write(texture);
    if (frame == 0)
        Console.WriteLine($"Falcon BMS-Stand-in {version} exportiert RTT {TextureWidth} x {TextureHeight} mit {fps} fps. Strg+C beendet.");
    Thread.Sleep(1000 / Math.Max(1, fps));
}

void DrawArea(ushort[] area, int frame, byte blue, byte green, byte red)
{
    int areaLeft = area[0], top = area[1], areaRight = Math.Min((int)area[2], TextureWidth), bottom = Math.Min((int)area[3], TextureHeight);
    if (areaRight <= areaLeft || bottom <= top) return;
    var bar = areaLeft + frame * 2 % (areaRight - areaLeft);
    for (var y = top; y < bottom; y++)
        for (var x = areaLeft; x < areaRight; x++)
        {
            var white = y >= (top + bottom) / 2 && x >= bar && x < bar + 8;
            var pixel = PixelStart + y * Pitch + x * 4;
            texture[pixel] = white ? (byte)0xFF : blue;
            texture[pixel + 1] = white ? (byte)0xFF : green;
            texture[pixel + 2] = white ? (byte)0xFF : red;
            texture[pixel + 3] = 0xFF;
        }
}

static int Offset(string field) => (int)Marshal.OffsetOf<FlightData2>(field);

static void WriteInt(byte[] data, string field, int value) =>
    BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(Offset(field)), value);

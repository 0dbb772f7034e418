// Replaces iRacing's local car renderer (http://127.0.0.1:32034/pk_car.png) that
// IracingCarImageCaptureService asks for a picture of the driver's car.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SelreFen.Stubs;

/// <summary>
/// Answers pk_car.png?carPath=…&amp;number=…[&amp;carCustPaint=…] with a generated 640x320 PNG of a
/// car shape on a transparent background. The body takes the colour of the paint TGA's first
/// pixel when a paint is named, else one derived from the car path and number. A missing car
/// path is refused; a paint that cannot be read as a TGA gets a plain-text answer, not an image.
/// </summary>
public sealed class IracingCarRenderer : IAsyncDisposable
{
    public const string Address = "http://127.0.0.1:32034";
    private const int Width = 640;
    private const int Height = 320;
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256)
        .Select(n => Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1))
        .ToArray();
    private readonly WebApplication _app;

    private IracingCarRenderer(WebApplication app) => _app = app;

    public static async Task<IracingCarRenderer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(Address);
        var app = builder.Build();
        app.MapGet("/pk_car.png", (string? carPath, string? number, string? carCustPaint) =>
        {
            if (string.IsNullOrWhiteSpace(carPath)) return Results.Text("carPath is required.", "text/plain", statusCode: 400);
            byte[] colour;
            if (string.IsNullOrEmpty(carCustPaint))
            {
                var hash = Encoding.UTF8.GetBytes(carPath + "#" + number).Aggregate(2166136261u, (h, b) => (h ^ b) * 16777619u);
                colour = new[] { (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16) };
            }
            else if (!File.Exists(carCustPaint)) return Results.Text("Paint file not found.", "text/plain", statusCode: 404);
            else if (FirstTgaPixel(File.ReadAllBytes(carCustPaint)) is { } pixel) colour = pixel;
            else return Results.Text("Paint file is not a TGA image.", "text/plain");
            return Results.Bytes(DrawCar(colour), "image/png");
        });
        var renderer = new IracingCarRenderer(app);
        await app.StartAsync();
        return renderer;
    }

    /// <summary>
    /// Reads a true-colour TGA (type 2, or 10 run-length) of 24 or 32 bits without a colour map;
    /// returns its first pixel as RGB, or null when the file is not such a TGA.
    /// </summary>
    private static byte[]? FirstTgaPixel(byte[] tga)
    {
        if (tga.Length < 18 || tga[1] != 0 || tga[2] is not (2 or 10) || tga[16] is not (24 or 32)) return null;
        if (BinaryPrimitives.ReadUInt16LittleEndian(tga.AsSpan(12)) == 0 || BinaryPrimitives.ReadUInt16LittleEndian(tga.AsSpan(14)) == 0) return null;
        var at = 18 + tga[0] + (tga[2] == 10 ? 1 : 0);
        return tga.Length < at + 3 ? null : new[] { tga[at + 2], tga[at + 1], tga[at] };
    }

    /// <summary>Body and cabin in the colour, two dark wheels; everything else transparent.</summary>
    private static byte[] DrawCar(byte[] rgb)
    {
        var rows = new byte[Height * (1 + Width * 4)];
        for (var y = 0; y < Height; y++)
        {
            var row = y * (1 + Width * 4);
            for (var x = 0; x < Width; x++)
            {
                var at = row + 1 + x * 4;
                bool Inside(double cx, double cy, double rx, double ry) => Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2) <= 1;
                if (Inside(180, 240, 42, 42) || Inside(470, 240, 42, 42)) Set(rows, at, 20, 20, 22);
                else if (Inside(300, 130, 120, 52)) Set(rows, at, (byte)(rgb[0] / 2), (byte)(rgb[1] / 2), (byte)(rgb[2] / 2));
                else if (Inside(320, 190, 280, 62)) Set(rows, at, rgb[0], rgb[1], rgb[2]);
            }
        }

        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        header[8] = 8;
        header[9] = 6;
        Chunk(png, "IHDR", header);
        using (var data = new MemoryStream())
        {
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(rows);
            Chunk(png, "IDAT", data.ToArray());
        }
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Set(byte[] rows, int at, byte r, byte g, byte b)
    {
        rows[at] = r;
        rows[at + 1] = g;
        rows[at + 2] = b;
        rows[at + 3] = 255;
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var crc = ~typed.Aggregate(0xFFFFFFFFu, (c, b) => CrcTable[(c ^ b) & 0xFF] ^ (c >> 8));
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc);
        png.Write(number);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

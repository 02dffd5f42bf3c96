/*
 * Builds a complete PNG file in memory from a bottom-up 8-bit RGB buffer. EncodeRgb checks the
 * buffer size, then writes the signature followed by IHDR, IDAT and IEND chunks in that order. The
 * IDAT payload comes from CompressScanlines, which flips the rows into top-down order inside a
 * zlib stream. WriteChunk frames each chunk with a big-endian length and a CRC-32, using a lookup
 * table built once when the type loads.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MegabonkLevels;

/// <summary>
/// Minimal PNG writer: 8-bit RGB, unfiltered scanlines, fastest zlib compression.
/// </summary>
public static class PngEncoder
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <param name="bottomUpRgb">Tightly packed rows, bottom row first (GPU readback layout).</param>
    public static byte[] EncodeRgb(int width, int height, byte[] bottomUpRgb)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentException($"invalid dimensions {width}x{height}");
        var rowBytes = width * 3;
        // The buffer must hold exactly three bytes per pixel with no row padding; a 2x3 image
        // needs 2*3*3 = 18 bytes.
        if (bottomUpRgb.Length != rowBytes * height)
            throw new ArgumentException($"expected {rowBytes * height} bytes for {width}x{height} RGB, got {bottomUpRgb.Length}");

        // Bytes 10 to 12 (compression, filter method, interlace) stay zero from allocation, which
        // is the only defined compression and filter method and means no interlacing.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4, 4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // color type: RGB, no alpha

        using var output = new MemoryStream();
        output.Write(Signature, 0, Signature.Length);
        WriteChunk(output, "IHDR", header);
        WriteChunk(output, "IDAT", CompressScanlines(width, height, bottomUpRgb));
        WriteChunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    private static byte[] CompressScanlines(int width, int height, byte[] bottomUpRgb)
    {
        var rowBytes = width * 3;
        using var output = new MemoryStream();
        // The zlib stream must be disposed before output.ToArray so that its final block and
        // checksum are flushed; leaveOpen keeps output usable after that.
        using (var zlib = new ZLibStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Walking from the last stored row to the first produces PNG's top-down order; for
            // height 3 this writes rows 2, 1, 0, each as one filter byte plus rowBytes of pixels.
            for (var row = height - 1; row >= 0; row--)
            {
                zlib.WriteByte(0); // filter type: none
                zlib.Write(bottomUpRgb, row * rowBytes, rowBytes);
            }
        }
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length, 0, 4);
        output.Write(typeBytes, 0, 4);
        output.Write(data, 0, data.Length);

        // The CRC covers the type and data but not the length; it starts at all ones and is
        // inverted at the end, as PNG requires.
        var crc = 0xFFFFFFFFu;
        crc = UpdateCrc(crc, typeBytes);
        crc = UpdateCrc(crc, data);
        // The length buffer is reused for the CRC, which is safe because the length has already
        // been written.
        BinaryPrimitives.WriteUInt32BigEndian(length, crc ^ 0xFFFFFFFFu);
        output.Write(length, 0, 4);
    }

    private static uint UpdateCrc(uint crc, byte[] bytes)
    {
        foreach (var b in bytes)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}

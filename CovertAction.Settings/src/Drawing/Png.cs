using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace CovertAction.Settings.Drawing;

/// <summary>PNG files of 8-bit RGB or RGBA pictures, not interlaced: read into an <see cref="Image"/>, and
/// written from one (as RGBA).</summary>
internal static class Png
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>The picture in <paramref name="file"/>; InvalidDataException when it is not a PNG of that kind.</summary>
    public static Image Read(byte[] file)
    {
        if (file.Length < Signature.Length || !file.AsSpan(0, Signature.Length).SequenceEqual(Signature))
        {
            throw new InvalidDataException("not a PNG file");
        }

        int width = 0, height = 0, channels = 0;
        using var compressed = new MemoryStream();
        var at = Signature.Length;
        while (true)
        {
            // Every chunk starts with 8 bytes: a big-endian length, then a four-letter type.
            if (at + 8 > file.Length)
            {
                throw new InvalidDataException("the PNG file ends without IEND");
            }

            var length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(at));
            var type = Encoding.ASCII.GetString(file, at + 4, 4);
            // 12 covers the length, the type and the trailing CRC. The sum is done in `long` so
            // that a huge length cannot wrap past the check.
            if (length < 0 || at + 12L + length > file.Length)
            {
                throw new InvalidDataException("a PNG chunk runs past the end of the file");
            }

            var data = file.AsSpan(at + 8, length);
            // Steps over the chunk's CRC as well as its data. Chunks of any other type are passed
            // over unread.
            at += 12 + length;
            if (type == "IHDR")
            {
                if (length < 13)
                {
                    throw new InvalidDataException("the PNG header is short");
                }

                width = BinaryPrimitives.ReadInt32BigEndian(data);
                height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                // Colour type 2 (RGB) has 3 channels and type 6 (RGBA) has 4. Any other type is
                // left at 0 and rejected below.
                channels = data[9] switch { 2 => 3, 6 => 4, _ => 0 };
                // `data[8]` is the bit depth and `data[12]` is the interlace method, which must be
                // 0.
                if (data[8] != 8 || channels == 0 || data[12] != 0 || width <= 0 || height <= 0)
                {
                    throw new InvalidDataException("only 8-bit RGB or RGBA PNG files without interlacing are read");
                }
            }
            else if (type == "IDAT")
            {
                // The zlib stream may be split over several IDAT chunks, so their data is joined
                // in order before inflating.
                compressed.Write(data);
            }
            else if (type == "IEND")
            {
                break;
            }
        }

        // Without an IHDR, `channels` is still 0 here.
        if (channels == 0)
        {
            throw new InvalidDataException("the PNG file has no header");
        }

        var stride = width * channels;
        // Each row starts with one filter byte, so a 2x1 RGB picture needs (6 + 1) * 1 = 7 bytes.
        // The multiplication is done in `long` to avoid overflow.
        var raw = new byte[(long)(stride + 1) * height];
        compressed.Position = 0;
        try
        {
            using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
            // A short stream throws `EndOfStreamException`. Bytes past the last row are never
            // read.
            inflate.ReadExactly(raw);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("the PNG file's pixels are short");
        }

        var pixels = new uint[width * height];
        // `previous` starts all zero, so the first row sees 0 for up and corner.
        var previous = new byte[stride];
        var line = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            raw.AsSpan(y * (stride + 1) + 1, stride).CopyTo(line);
            for (var i = 0; i < stride; i++)
            {
                // Left and corner are the same channel of the previous pixel, `channels` bytes
                // back. Left is taken from the row as already decoded.
                int left = i >= channels ? line[i - channels] : 0, up = previous[i], corner = i >= channels ? previous[i - channels] : 0;
                // The byte cast wraps the sum modulo 256, as the filters require. Filter 3 takes
                // the floor of the average.
                line[i] = (byte)(line[i] + filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, corner),
                    _ => throw new InvalidDataException("unknown PNG row filter " + filter),
                });
            }

            for (var x = 0; x < width; x++)
            {
                var p = x * channels;
                uint alpha = channels == 4 ? line[p + 3] : 255u;
                // Packed as ARGB, with RGB pictures given an alpha of 255.
                pixels[y * width + x] = alpha << 24 | (uint)line[p] << 16 | (uint)line[p + 1] << 8 | line[p + 2];
            }

            (previous, line) = (line, previous);
        }

        return new Image(width, height, pixels);
    }

    /// <summary>The picture as a PNG file, RGBA with 8 bits a channel.</summary>
    public static byte[] Write(Image image)
    {
        // 4 bytes a pixel plus a filter byte per row.
        var raw = new byte[(image.Width * 4 + 1) * image.Height];
        var at = 0;
        for (var y = 0; y < image.Height; y++)
        {
            raw[at++] = 0; // no filter
            for (var x = 0; x < image.Width; x++)
            {
                var pixel = image.Pixels[y * image.Width + x];
                // The ARGB pixel is written as R, G, B, then A, the order RGBA expects.
                raw[at++] = (byte)(pixel >> 16);
                raw[at++] = (byte)(pixel >> 8);
                raw[at++] = (byte)pixel;
                raw[at++] = (byte)(pixel >> 24);
            }
        }

        using var data = new MemoryStream();
        // `leaveOpen` lets `data` be read after disposing the `ZLibStream` has flushed the
        // compressed bytes into it.
        using (var deflate = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(raw);
        }

        // Bytes 10 to 12 (compression, filter and interlace method) stay 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        header[8] = 8; // bits a channel
        header[9] = 6; // RGBA

        using var file = new MemoryStream();
        file.Write(Signature);
        Chunk(file, "IHDR", header);
        Chunk(file, "IDAT", data.ToArray());
        Chunk(file, "IEND", []);
        return file.ToArray();
    }

    private static int Paeth(int left, int up, int corner)
    {
        var estimate = left + up - corner;
        int toLeft = Math.Abs(estimate - left), toUp = Math.Abs(estimate - up), toCorner = Math.Abs(estimate - corner);
        // On a tie, left wins over up, and up wins over corner.
        return toLeft <= toUp && toLeft <= toCorner ? left : toUp <= toCorner ? up : corner;
    }

    private static void Chunk(Stream file, string type, byte[] data)
    {
        var head = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        file.Write(head);
        file.Write(data);
        var crc = new byte[4];
        // The CRC covers the type and the data but not the length. It starts at all ones and is
        // inverted at the end.
        BinaryPrimitives.WriteUInt32BigEndian(crc, ~Crc(Crc(0xFFFFFFFF, head.AsSpan(4)), data));
        file.Write(crc);
    }

    /// <summary>The CRC-32 PNG checks its chunks with, carried on over <paramref name="bytes"/>.</summary>
    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
        }
        return crc;
    }
}

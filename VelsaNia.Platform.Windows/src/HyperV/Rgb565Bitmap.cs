using System.Buffers.Binary;

namespace VelsaNia.Platform.Windows.HyperV;

/// <summary>
/// Hyper-V gives a machine's screen as RGB565 pixels, two bytes each, little-endian, top row
/// first; this makes a 24-bit BMP file of them.
/// </summary>
internal static class Rgb565Bitmap
{
    private const int HeaderBytes = 14 + 40;

    public static byte[] ToBmp(byte[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (pixels.Length < width * height * 2)
            throw new ArgumentException("Fewer pixels than the size says.", nameof(pixels));

        // Each row is padded to a multiple of four bytes.
        int stride = (width * 3 + 3) / 4 * 4;
        byte[] bmp = new byte[HeaderBytes + stride * height];
        Span<byte> span = bmp;

        // BITMAPFILEHEADER
        span[0] = (byte)'B';
        span[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(span[2..], bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(span[10..], HeaderBytes);
        // BITMAPINFOHEADER: a positive height means the rows are stored bottom row first.
        BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);
        BinaryPrimitives.WriteInt32LittleEndian(span[18..], width);
        BinaryPrimitives.WriteInt32LittleEndian(span[22..], height);
        BinaryPrimitives.WriteInt16LittleEndian(span[26..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[28..], 24);
        BinaryPrimitives.WriteInt32LittleEndian(span[34..], stride * height);

        for (int y = 0; y < height; y++)
        {
            int row = HeaderBytes + (height - 1 - y) * stride;
            for (int x = 0; x < width; x++)
            {
                ushort pixel = BinaryPrimitives.ReadUInt16LittleEndian(pixels.AsSpan((y * width + x) * 2));
                // 5, 6 and 5 bits widened to 8 by repeating their top bits.
                int red = pixel >> 11, green = (pixel >> 5) & 0x3F, blue = pixel & 0x1F;
                span[row + x * 3] = (byte)((blue << 3) | (blue >> 2));
                span[row + x * 3 + 1] = (byte)((green << 2) | (green >> 4));
                span[row + x * 3 + 2] = (byte)((red << 3) | (red >> 2));
            }
        }

        return bmp;
    }
}

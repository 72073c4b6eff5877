using System.IO;
using VelsaNia.Engine.Platform;
using VelsaNia.Engine.Resources;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Writes to an image file being built. The file is preallocated to its final length, plus the
/// footer sector when it is built as a VHD. Other images are made sparse where the platform
/// allows.
/// </summary>
public sealed class ImageFileWriter : IRandomAccessWriter, IRandomAccessReader
{
    private const long MaxVhdSize = 2190433320960L;

    private const int VhdFooterSize = 512;

    private readonly FileStream _stream;
    private readonly bool _vhd;

    public ImageFileWriter(string path, long length, bool overwrite = false, IPlatform? platform = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        _vhd = LooksLikeVhd(path);
        // A VHD's disk data must be a whole number of 512-byte sectors, since the footer follows
        // right after it.
        if (_vhd && length % 512 != 0)
        {
            throw new IOException(Strings.ErrorImageSizeNotMultiple(length));
        }

        // A VHD holds at most 0xFF000000 sectors.
        if (_vhd && length > MaxVhdSize)
        {
            throw new IOException(Strings.ErrorImageTooBigForVhd(length, MaxVhdSize));
        }

        _stream = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        // A VHD is not made sparse; only plain images are.
        if (!_vhd)
        {
            platform?.MakeSparse(_stream.SafeFileHandle);
        }

        // The file gets room for the footer past Length, and WriteExact never writes into it.
        _stream.SetLength(_vhd ? length + VhdFooterSize : length);
        Length = length;
    }

    /// <returns>True when <paramref name="path"/> carries the VHD extension.</returns>
    public static bool LooksLikeVhd(string path) =>
        Path.GetExtension(path).Equals(".vhd", StringComparison.OrdinalIgnoreCase);

    public long Length { get; }

    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        if (offset < 0 || offset + data.Length > Length)
        {
            throw new IOException(Strings.ErrorImageWritePastEnd(data.Length, offset, Length));
        }

        RandomAccess.Write(_stream.SafeFileHandle, data, offset);
    }

    /// <summary>Reads back what was written; the rest of the image reads as zeroes.</summary>
    public void ReadExact(long offset, Span<byte> buffer)
    {
        if (offset < 0 || offset + buffer.Length > Length
            || RandomAccess.Read(_stream.SafeFileHandle, buffer, offset) != buffer.Length)
            throw new EndOfStreamException();
    }

    public void Flush()
    {
        // A VHD's footer follows the disk data at the end of the file.
        if (_vhd)
        {
            // The footer is written at each flush, at offset Length, right after the disk data.
            RandomAccess.Write(_stream.SafeFileHandle, VhdFooter.Create(Length, DateTimeOffset.Now, false), Length);
        }

        _stream.Flush(true);
    }

    public void Dispose() => _stream.Dispose();
}

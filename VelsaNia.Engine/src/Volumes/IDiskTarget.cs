using VelsaNia.Engine.FileSystems;
using VelsaNia.Engine.Platform;

namespace VelsaNia.Engine.Volumes;

/// <summary>
/// A place that can be written to as if it were a disk, whether that is an image file
/// that does not exist yet or a physical disk that does.
///
/// This is what lets a migration target an image: the plan runs against this, and what
/// comes out is what would have been written to a drive.
/// </summary>
public interface IDiskTarget : IRandomAccessWriter
{
    /// <summary>A label suitable for a user interface.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Clears the partition table, and any fixed area around it.
    /// </summary>
    void ClearPartitionTable();

    /// <summary>Writes the partition table this disk is to be given.</summary>
    void WritePartitionTable();

    /// <summary>
    /// Opens what has actually been written to this disk, so that it can be checked as
    /// an ordinary disk.
    /// </summary>
    ///
    /// <remarks>
    /// Defaulted rather than implemented, because most targets can only be written, and
    /// saying so with an exception is clearer than pretending.
    /// </remarks>
    IRandomAccessReader OpenReadBack()
        => throw new NotSupportedException(
            DisplayName + " cannot be read back from the disk itself.");
}

/// <summary>
/// An image file, created from nothing.
///
/// This is what lets a migration target a disk image directly. The plan runs against
/// this exactly as it would against a disk.
///
/// The partition table to be written, and an empty one to clear it with, are built
/// from the target layout and the disk size when the image is created.
/// </summary>
public sealed class ImageDiskTarget : IDiskTarget
{
    private readonly IRandomAccessWriter _writer;
    private readonly PartitionTableImage.Layout _layout;
    private readonly PartitionTableImage.Layout _empty;

    /// <summary>
    /// Creates an image at <paramref name="path"/> sized for <paramref name="diskSizeBytes"/>.
    /// </summary>
    public ImageDiskTarget(
        string path,
        PartitionTable table,
        long diskSizeBytes,
        bool overwrite = false,
        IPlatform? platform = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(table);

        // Both layouts are built before the file is created, so a table that does not fit the disk
        // size fails without leaving a new image behind.
        _layout = PartitionTableImage.Build(table, diskSizeBytes);
        _empty = PartitionTableImage.BuildEmpty(table, diskSizeBytes);
        DisplayName = Path.GetFileName(path);
        // Created last, so nothing earlier in the constructor can fail after the file exists and
        // leave it open.
        _writer = DiskImage.Create(path, diskSizeBytes, overwrite, platform);
    }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public long Length => _writer.Length;

    /// <inheritdoc />
    public void ClearPartitionTable() => Write(_empty);

    /// <inheritdoc />
    public void WritePartitionTable() => Write(_layout);

    /// <summary>
    /// Both table writes go straight to the image writer; clearing writes the empty layout's bytes
    /// over the same areas the real layout uses.
    /// </summary>
    private void Write(PartitionTableImage.Layout layout) => layout.WriteTo(_writer);

    /// <inheritdoc />
    /// <remarks>Reads through the image's own writer, which knows where it put every byte; the
    /// reader leaves the image open.</remarks>
    public IRandomAccessReader OpenReadBack() => new PartitionReader((IRandomAccessReader)_writer, 0, _writer.Length);

    /// <inheritdoc />
    public void WriteExact(long offset, ReadOnlySpan<byte> data)
    {
        _writer.WriteExact(offset, data);
    }

    /// <inheritdoc />
    public void Flush()
    {
        _writer.Flush();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _writer.Dispose();
    }
}

using VelsaNia.Engine.Platform;

namespace VelsaNia.Engine.FileSystems;

/// <summary>
/// Opens the right writer for a restore image, so the volume restore writes a
/// .vhd and a .vhdx as readily as a raw file. A .vhd is always written in the
/// dynamic format.
/// </summary>
public static class DiskImage
{
    /// A writer for an <paramref name="length"/>-byte image at <paramref name="path"/>,
    /// chosen by its name: .vhdx, .vhd, or anything else taken as a raw image.
    public static IRandomAccessWriter Create(string path, long length, bool overwrite = false,
        IPlatform? platform = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Tested before the .vhd check, which matches on the extension as a whole.
        if (LooksLikeVhdx(path)) return new VhdxWriter(path, length, overwrite);
        return ImageFileWriter.LooksLikeVhd(path)
            ? new DynamicVhdWriter(path, length, overwrite)
            : new ImageFileWriter(path, length, overwrite, platform);
    }

    /// <summary>
    /// Compared without regard to case, so .VHDX also picks the VHDX writer.
    /// </summary>
    public static bool LooksLikeVhdx(string path) =>
        Path.GetExtension(path).Equals(".vhdx", StringComparison.OrdinalIgnoreCase);

    /// Whether <paramref name="path"/> names a .vhd or .vhdx virtual disk.
    public static bool IsVirtualDisk(string path) =>
        LooksLikeVhdx(path) || ImageFileWriter.LooksLikeVhd(path);
}

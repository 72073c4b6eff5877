namespace VelsaNia.Engine.FileSystems;

/// <summary>The NTFS attribute types this code knows.</summary>
public enum NtfsAttributeType : uint
{
    /// <summary>
    /// NTFS attribute type codes as stored in a file record.
    /// </summary>
    StandardInformation = 0x10,
    AttributeList = 0x20,
    FileName = 0x30,
    Data = 0x80,
    IndexRoot = 0x90,
    IndexAllocation = 0xA0,
    Bitmap = 0xB0,
    /// <summary>
    /// Marks the end of the attribute list in a file record.
    /// </summary>
    EndMarker = 0xFFFFFFFF,
}

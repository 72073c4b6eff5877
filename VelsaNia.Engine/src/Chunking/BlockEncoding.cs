namespace VelsaNia.Engine.Chunking;

/// <summary>How a stored block's bytes are encoded.</summary>
public enum BlockEncoding : byte
{
    /// <summary>Stored as it was, because compressing did not make it smaller.</summary>
    Raw = 0,

    /// <summary>Compressed with Zstandard.</summary>
    Zstd = 1,
}

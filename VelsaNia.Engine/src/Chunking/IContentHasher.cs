namespace VelsaNia.Engine.Chunking;

/// <summary>The fingerprint a chunk is known by.</summary>
public interface IContentHasher
{
    /// <summary>Which function this is, so a backup records how its chunks were named.</summary>
    string AlgorithmName { get; }

    /// <summary>The fingerprint of <paramref name="data"/>.</summary>
    ChunkId Compute(ReadOnlySpan<byte> data);
}

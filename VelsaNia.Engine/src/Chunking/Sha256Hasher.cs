/*
 * Fingerprints a chunk with unkeyed SHA-256, so identical data gets the same ChunkId in every
 * repository.
 */
using System.Security.Cryptography;

namespace VelsaNia.Engine.Chunking;

/// <summary>Plain SHA-256.</summary>
public sealed class Sha256Hasher : IContentHasher
{
    public string AlgorithmName => "sha256";

    public ChunkId Compute(ReadOnlySpan<byte> data)
    {
        // Exactly 32 bytes, the only length FromBytes accepts.
        Span<byte> digest = stackalloc byte[ChunkId.Size];
        SHA256.HashData(data, digest);
        return ChunkId.FromBytes(digest);
    }
}

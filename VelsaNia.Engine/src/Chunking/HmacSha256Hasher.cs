using System.Security.Cryptography;

namespace VelsaNia.Engine.Chunking;

/// <summary>
/// HMAC-SHA256 with a per-repository key.
///
/// <para>Content hashes of plain SHA-256 reveal "does this machine have this exact block":
/// given a known block (a Windows ISO, a known header), you can confirm its presence. With a
/// per-repository key, the same data gets different fingerprints in different repositories, so
/// fingerprints never cross between repos and the leak disappears.</para>
/// </summary>
public sealed class HmacSha256Hasher : IContentHasher
{
    /// <summary>
    /// A copy is taken, so clearing or reusing the caller's span later does not change the
    /// fingerprints.
    /// </summary>
    private readonly byte[] _key;

    /// <param name="key">At least 32 bytes. From a secure keystore, not a hard-coded literal.</param>
    public HmacSha256Hasher(ReadOnlySpan<byte> key)
    {
        // A shorter key is refused, even though HMAC itself would accept any length.
        if (key.Length < 32)
            throw new ArgumentException("The fingerprint key must be at least 32 bytes.", nameof(key));

        _key = key.ToArray();
    }

    /// <summary>
    /// Saved with a backup; changing it would make existing backups seem to have used another
    /// function.
    /// </summary>
    public string AlgorithmName => "hmac-sha256";

    public ChunkId Compute(ReadOnlySpan<byte> data)
    {
        Span<byte> digest = stackalloc byte[ChunkId.Size];
        HMACSHA256.HashData(_key, data, digest);
        return ChunkId.FromBytes(digest);
    }
}

using System.Buffers;
using System.Security.Cryptography;
using ZstdSharp;

namespace VelsaNia.Engine.Chunking;

/// <param name="Encoding">Kodek úložného segmentu bloku.</param>
/// <param name="StoredLength">Počet skutečně zapsaných bajtů (včetně bajtu kodeku a tagu).</param>
public readonly record struct BlockCodecResult(BlockEncoding Encoding, int StoredLength);

/// <summary>
/// Kodek bloku: data se uloží jako zstd, pokud komprese ušetří místo, jinak jako Raw kopie.
/// První bajt segmentu nese kodek. Šifrovaný profil blok zapečetí AES-GCM s GCM tagem,
/// nešifrovaný místo tagu připojí zkrácený SHA-256 otisk.
/// </summary>
public sealed class BlockCodec : IDisposable
{
    public const int TagSize = 16;
    public const int NonceSize = 12;
    // Bajt kodeku + tag.
    public const int Overhead = 1 + TagSize;
    public const int CompressionLevel = 3;
    private readonly AesGcm? _cipher;
    private readonly Compressor _compressor = new(CompressionLevel);
    private readonly Decompressor _decompressor = new();

    public BlockCodec(ReadOnlySpan<byte> key)
    {
        if (key.Length != 32)
            throw new ArgumentException("The key must be 32 bytes (AES-256).", nameof(key));
        // The tag size is fixed at construction, so Encrypt always writes exactly TagSize bytes.
        _cipher = new AesGcm(key, TagSize);
    }

    /// <summary>
    /// A null _cipher selects the SHA-256 path in Encode.
    /// </summary>
    private BlockCodec()
    {
    }

    /// <summary>Plaintextový kodek; zbytek stejný jako u AES.</summary>
    public static BlockCodec Unencrypted() => new();

    /// <summary>
    /// Layout: [codec byte][payload][16-byte tag]. The worst case is Raw with data.Length + 17
    /// bytes, e.g. 4096 bytes compressed to 1000 store 1017.
    /// </summary>
    public BlockCodecResult Encode(ReadOnlySpan<byte> data, ChunkId id, Span<byte> destination)
    {
        if (destination.Length < data.Length + Overhead)
            throw new ArgumentException(
                $"Destination must be at least {data.Length + Overhead} bytes.", nameof(destination));

        var candidate = ArrayPool<byte>.Shared.Rent(data.Length + Overhead);
        try
        {
            // Capping the span at data.Length makes TryWrap fail whenever the output would not be
            // smaller, falling back to Raw.
            var candidateSpan = candidate.AsSpan(0, data.Length);
            BlockEncoding encoding;
            int storedLength;
            if (_compressor.TryWrap(data, candidateSpan, out var written) && written < data.Length)
            {
                encoding = BlockEncoding.Zstd;
                storedLength = written;
            }
            else
            {
                encoding = BlockEncoding.Raw;
                data.CopyTo(candidateSpan);
                storedLength = data.Length;
            }

            destination[0] = (byte)encoding;
            if (_cipher is null)
            {
                // The fingerprint covers the stored payload only, not the codec byte.
                candidate.AsSpan(0, storedLength).CopyTo(destination[1..]);
                Otisk(destination.Slice(1, storedLength),
                    destination.Slice(1 + storedLength, TagSize));
            }
            else
            {
                Span<byte> nonce = stackalloc byte[NonceSize];
                // The nonce depends only on the block id, so the same id always gets the same
                // nonce.
                DeriveNonce(id, nonce);
                _cipher.Encrypt(
                    nonce,
                    candidateSpan[..storedLength],
                    destination.Slice(1, storedLength),
                    destination.Slice(1 + storedLength, TagSize));
            }

            return new BlockCodecResult(encoding, 1 + storedLength + TagSize);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(candidate);
        }
    }

    /// <summary>
    /// The inverse of <see cref="Encode"/>: checks the tag, unpacks the payload into
    /// <paramref name="destination"/> and returns its length. A body that is short, of an unknown
    /// codec, fails its fingerprint or does not fit throws <see cref="InvalidDataException"/>; a
    /// failed GCM tag throws <see cref="CryptographicException"/>.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> stored, ChunkId id, Span<byte> destination)
    {
        if (stored.Length < Overhead || stored[0] > (byte)BlockEncoding.Zstd)
            throw new InvalidDataException("The stored block is too short or of an unknown codec.");

        var payload = stored[1..^TagSize];
        byte[]? plain = null;
        try
        {
            if (_cipher is null)
            {
                Span<byte> expected = stackalloc byte[TagSize];
                Otisk(payload, expected);
                if (!expected.SequenceEqual(stored[^TagSize..]))
                    throw new InvalidDataException("The stored block does not match its fingerprint.");
            }
            else
            {
                Span<byte> nonce = stackalloc byte[NonceSize];
                DeriveNonce(id, nonce);
                plain = ArrayPool<byte>.Shared.Rent(payload.Length);
                _cipher.Decrypt(nonce, payload, stored[^TagSize..], plain.AsSpan(0, payload.Length));
                payload = plain.AsSpan(0, payload.Length);
            }

            if ((BlockEncoding)stored[0] == BlockEncoding.Raw)
                return CopyRaw(payload, destination);
            return _decompressor.TryUnwrap(payload, destination, out var written)
                ? written
                : throw new InvalidDataException("The restored block does not fit the destination.");
        }
        catch (Exception e) when (e is ArgumentException or ZstdException)
        {
            throw new InvalidDataException("The stored block cannot be restored.", e);
        }
        finally
        {
            if (plain is not null)
                ArrayPool<byte>.Shared.Return(plain);
        }
    }

    private static void Otisk(ReadOnlySpan<byte> data, Span<byte> destination)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(data, hash);
        // SHA-256 truncated to TagSize bytes, so it fills the same slot as the GCM tag.
        hash.Slice(0, TagSize).CopyTo(destination);
    }

    // Nonce = prvních 12 B identifikátoru bloku.
    private static void DeriveNonce(ChunkId id, Span<byte> nonce)
    {
        Span<byte> digest = stackalloc byte[ChunkId.Size];
        id.WriteTo(digest);
        digest[..NonceSize].CopyTo(nonce);
    }

    /// <summary>
    /// Obnova Raw bloku: prostá kopie uložených bajtů do cíle.
    /// </summary>
    private static int CopyRaw(ReadOnlySpan<byte> payload, Span<byte> destination)
    {
        // Returns the number of bytes written, which always equals the payload length.
        if (destination.Length < payload.Length)
            throw new ArgumentException(
                "Destination is shorter than the restored block.", nameof(destination));

        payload.CopyTo(destination);
        return payload.Length;
    }

    public void Dispose()
    {
        _compressor.Dispose();
        _decompressor.Dispose();
        _cipher?.Dispose();
    }
}

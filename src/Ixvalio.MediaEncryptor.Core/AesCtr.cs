using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>AES-256 in counter mode: the keystream is XORed in place, so the same call encrypts and decrypts,
/// and any byte offset can be reached without going through the ones before it.</summary>
/// <remarks>The counter of a block is the nonce, read as a big-endian number, plus the block's index.</remarks>
internal sealed class AesCtr : IDisposable
{
    private const int BlockSize = 16;
    private const int ChunkBlocks = 4096;

    private readonly Aes _aes = Aes.Create();
    private readonly UInt128 _nonce;
    private readonly byte[] _counters = new byte[ChunkBlocks * BlockSize];
    private readonly byte[] _keystream = new byte[ChunkBlocks * BlockSize];

    public AesCtr(byte[] key, byte[] nonce)
    {
        _aes.Key = key;
        _nonce = BinaryPrimitives.ReadUInt128BigEndian(nonce);
    }

    /// <summary>Encrypts or decrypts <paramref name="data"/>, which sits at <paramref name="offset"/> in the
    /// keystream.</summary>
    public void Transform(long offset, Span<byte> data)
    {
        ulong block = (ulong)offset / BlockSize;
        int skip = (int)(offset % BlockSize);
        while (!data.IsEmpty)
        {
            int blocks = (int)Math.Min(ChunkBlocks, ((long)skip + data.Length + BlockSize - 1) / BlockSize);
            for (int i = 0; i < blocks; i++)
                BinaryPrimitives.WriteUInt128BigEndian(_counters.AsSpan(i * BlockSize), _nonce + block + (ulong)i);
            _aes.EncryptEcb(_counters.AsSpan(0, blocks * BlockSize), _keystream, PaddingMode.None);

            int count = Math.Min(data.Length, blocks * BlockSize - skip);
            Xor(data[..count], _keystream.AsSpan(skip, count));
            data = data[count..];
            block += (ulong)blocks;
            skip = 0;
        }
    }

    private static void Xor(Span<byte> data, ReadOnlySpan<byte> keystream)
    {
        int i = 0;
        for (; i <= data.Length - Vector<byte>.Count; i += Vector<byte>.Count)
            (new Vector<byte>(data[i..]) ^ new Vector<byte>(keystream[i..])).CopyTo(data[i..]);
        for (; i < data.Length; i++)
            data[i] ^= keystream[i];
    }

    public void Dispose()
    {
        _aes.Dispose();
        CryptographicOperations.ZeroMemory(_keystream);
    }
}

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>The start of every encrypted file: a fixed header of <see cref="MediaFileEncryptor.HeaderSize"/> bytes,
/// followed by the hint in plain text.</summary>
/// <remarks>The fixed header holds the magic, the version, the length of the hint, the PBKDF2 iterations and salt,
/// the nonce, and a password check over all of these. The encryption key and the check are derived from the
/// master key with HKDF, salted with the nonce, so every file has keys of its own and the master key is never
/// stored nor handed out.</remarks>
internal sealed class EncryptedFileHeader
{
    private const ushort Version = 1;
    private const int SaltSize = 16;
    private const int NonceSize = 16;
    private const int HintLengthAt = 6;
    private const int IterationsAt = 8;
    private const int SaltAt = 12;
    private const int NonceAt = SaltAt + SaltSize;
    private const int CheckAt = NonceAt + NonceSize;

    private static ReadOnlySpan<byte> Magic => "LENC"u8;

    private EncryptedFileHeader(byte[] salt, int iterations, byte[] nonce, byte[] master, int hintLength)
    {
        Salt = salt;
        Iterations = iterations;
        Nonce = nonce;
        EncryptionKey = Derive(master, nonce, "encryption");
        Size = MediaFileEncryptor.HeaderSize + hintLength;
    }

    /// <summary>The PBKDF2 salt of the master key.</summary>
    public byte[] Salt { get; }

    /// <summary>The PBKDF2 iterations of the master key.</summary>
    public int Iterations { get; }

    /// <summary>The first counter of the file's keystream.</summary>
    public byte[] Nonce { get; }

    /// <summary>The AES-256 key of the file's contents.</summary>
    public byte[] EncryptionKey { get; }

    /// <summary>The length of the header with its hint: where the encrypted contents start.</summary>
    public int Size { get; }

    /// <summary>Makes the header of a new file of the library.</summary>
    /// <param name="bytes">The header and the hint, as they are written.</param>
    public static EncryptedFileHeader Create(LibraryPassword password, string? hint, out byte[] bytes)
    {
        (byte[] salt, int iterations, byte[] master) = password.ForNewFile();
        byte[] text = Encoding.UTF8.GetBytes(hint ?? "");
        if (text.Length > ushort.MaxValue)
            throw new ArgumentException("The hint is too long.", nameof(hint));

        bytes = new byte[MediaFileEncryptor.HeaderSize + text.Length];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(Magic.Length), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(HintLengthAt), (ushort)text.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(IterationsAt), iterations);
        salt.CopyTo(bytes, SaltAt);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        nonce.CopyTo(bytes, NonceAt);
        Check(master, bytes).CopyTo(bytes, CheckAt);
        text.CopyTo(bytes, MediaFileEncryptor.HeaderSize);

        return new EncryptedFileHeader(salt, iterations, nonce, master, text.Length);
    }

    /// <summary>Reads a header with the password.</summary>
    /// <exception cref="InvalidDataException">The bytes are not a header.</exception>
    /// <exception cref="CryptographicException">The password is not the file's.</exception>
    public static EncryptedFileHeader Read(ReadOnlySpan<byte> head, LibraryPassword password)
    {
        if (!IsReadable(head))
            throw new InvalidDataException("This is not an encrypted file.");

        int iterations = BinaryPrimitives.ReadInt32LittleEndian(head[IterationsAt..]);
        if (iterations <= 0)
            throw new InvalidDataException("The file header is damaged.");

        byte[] salt = head.Slice(SaltAt, SaltSize).ToArray();
        byte[] master = password.MasterKey(salt, iterations);
        if (!CryptographicOperations.FixedTimeEquals(Check(master, head), head.Slice(CheckAt, MediaFileEncryptor.HeaderSize - CheckAt)))
            throw new CryptographicException("The password does not open this file.");

        return new EncryptedFileHeader(salt, iterations, head.Slice(NonceAt, NonceSize).ToArray(), master,
            BinaryPrimitives.ReadUInt16LittleEndian(head[HintLengthAt..]));
    }

    /// <summary>Whether the bytes start with a header of this version, told without the password.</summary>
    public static bool IsReadable(ReadOnlySpan<byte> start) =>
        start.Length >= MediaFileEncryptor.HeaderSize
        && start.StartsWith(Magic)
        && BinaryPrimitives.ReadUInt16LittleEndian(start[Magic.Length..]) == Version;

    /// <summary>Reads the hint that follows the header, or <see langword="null"/> if it has none.</summary>
    /// <exception cref="EndOfStreamException">The hint is cut short.</exception>
    /// <exception cref="InvalidDataException">The bytes are not a header.</exception>
    public static string? ReadHint(byte[] header, Stream afterHeader)
    {
        if (!IsReadable(header))
            throw new InvalidDataException("This is not an encrypted file.");

        byte[] text = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(HintLengthAt))];
        if (text.Length == 0) return null;

        afterHeader.ReadExactly(text);
        return Encoding.UTF8.GetString(text);
    }

    /// <summary>The password check: an HMAC of everything in the header before it.</summary>
    private static byte[] Check(byte[] master, ReadOnlySpan<byte> head)
    {
        byte[] key = Derive(master, head.Slice(NonceAt, NonceSize), "check");
        try
        {
            return HMACSHA256.HashData(key, head[..CheckAt]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static byte[] Derive(byte[] master, ReadOnlySpan<byte> nonce, string purpose)
    {
        byte[] key = new byte[32];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, master, key, nonce, Encoding.ASCII.GetBytes(purpose));
        return key;
    }
}

using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>Encrypts media files into standalone <c>.lenc</c> files and decrypts them back.</summary>
public static class MediaFileEncryptor
{
    /// <summary>The file extension of encrypted media.</summary>
    public const string Extension = ".lenc";

    /// <summary>The file extension of an encrypted file that is still being written.</summary>
    public const string PartExtension = ".part";

    private const int BufferSize = 1024 * 1024;
    internal const int LengthsSize = 12;
    public const int HeaderSize = 76;

    public static bool IsEncryptedStart(ReadOnlySpan<byte> start) => EncryptedFileHeader.IsReadable(start);

    /// <summary>A random, unrevealing file name for the encrypted copy.</summary>
    public static string CreateFileName() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)) + Extension;

    /// <summary>Encrypts a decrypted media file into a standalone encrypted file.</summary>
    /// <remarks>The source is read without sharing the ability to write it, since sharing the write with
    /// the reader lets another program corrupt the copy while it is being encrypted.</remarks>
    public static async Task EncryptAsync(
        string source,
        string destination,
        LibraryPassword password,
        MediaDetails details,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        await EncryptAsync(input, Path.GetFileName(source), destination, password, details, progress, cancellationToken);
    }

    /// <summary>Encrypts media read from <paramref name="source"/>, from its current position to its end, into a
    /// standalone encrypted file.</summary>
    /// <param name="name">The name recorded in the encrypted file.</param>
    /// <remarks>The source is read to its current length and is not otherwise changed.
    /// If the source changes while it is read, the file is rejected rather than saved as garbage.</remarks>
    public static Task EncryptAsync(
        Stream source,
        string name,
        string destination,
        LibraryPassword password,
        MediaDetails details,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        MediaInfo info = new(name, DateTimeOffset.UtcNow, details.Duration, details.Thumbnails ?? [])
        {
            HasAudio = details.HasAudio,
            HasVideo = details.HasVideo,
            StartFrame = details.StartFrame,
        };
        return WriteAsync(source, info, hint: null, destination, password, progress, cancellationToken);
    }

    /// <summary>Re-encrypts a single file for one recipient under their password, leaving the source intact.</summary>
    public static Task ShareAsync(
        string source,
        LibraryPassword password,
        string destination,
        LibraryPassword to,
        string? hint,
        DateTimeOffset? expiresAt,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default) =>
        WriteCompleteAsync(destination, output => ShareAsync(source, password, output, to, hint, expiresAt, progress, cancellationToken));

    /// <inheritdoc cref="ShareAsync(string, LibraryPassword, string, LibraryPassword, string?, DateTimeOffset?, IProgress{double}, CancellationToken)"/>
    public static async Task ShareAsync(
        string source,
        LibraryPassword password,
        Stream destination,
        LibraryPassword to,
        string? hint,
        DateTimeOffset? expiresAt,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await using EncryptedMediaStream decrypted = await Task.Run(
            () => new EncryptedMediaStream(source, password), cancellationToken);

        // A shared expiry can only bring the file's expiry earlier, never later.
        MediaInfo info = decrypted.Info with
        {
            EncryptedAt = DateTimeOffset.UtcNow,
            ExpiresAt = decrypted.Info.ExpiresAt is { } previous && previous < expiresAt || expiresAt is null
                ? decrypted.Info.ExpiresAt
                : expiresAt,
        };
        await WriteAsync(decrypted, info, hint, destination, to, progress, cancellationToken);
    }

    /// <summary>Reads the hint recorded for the file, which can be read without the password.</summary>
    public static string? ReadHint(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] buffer = new byte[HeaderSize];
        try
        {
            stream.ReadExactly(buffer);
            return EncryptedFileHeader.IsReadable(buffer) ? EncryptedFileHeader.ReadHint(buffer, stream) : null;
        }
        catch (Exception e) when (e is EndOfStreamException or InvalidDataException)
        {
            return null;
        }
    }

    private static Task WriteAsync(
        Stream source,
        MediaInfo media,
        string? hint,
        string destination,
        LibraryPassword password,
        IProgress<double>? progress,
        CancellationToken cancellationToken) =>
        WriteCompleteAsync(destination, output => WriteAsync(source, media, hint, output, password, progress, cancellationToken));

    private static async Task WriteAsync(
        Stream source,
        MediaInfo media,
        string? hint,
        Stream output,
        LibraryPassword password,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        byte[] info = media.ToBytes();
        try
        {
            (EncryptedFileHeader header, byte[] headerBytes) = await Task.Run(() =>
            {
                EncryptedFileHeader created = EncryptedFileHeader.Create(password, hint, out byte[] bytes);
                return (created, bytes);
            }, cancellationToken);
            using AesCtr ctr = new(header.EncryptionKey, header.Nonce);

            long length = source.Length - source.Position;
            byte[] lengths = new byte[LengthsSize];
            BinaryPrimitives.WriteInt32LittleEndian(lengths, info.Length);
            BinaryPrimitives.WriteInt64LittleEndian(lengths.AsSpan(4), length);
            ctr.Transform(0, lengths);

            await output.WriteAsync(headerBytes, cancellationToken);
            await output.WriteAsync(lengths, cancellationToken);
            long copied = await CopyAsync(source, output, (offset, data) => ctr.Transform(LengthsSize + offset, data), progress, cancellationToken);

            // A file that is still being written changes while it is read. Encrypting what was read then
            // leaves a file that no longer fits the length recorded for it, so the copy is thrown out and
            // the source must be read again.
            if (copied != length)
                throw source is EncryptedMediaStream ? new InvalidDataException("The file is cut short.") : new SourceChangedException();

            ctr.Transform(LengthsSize + length, info);
            await output.WriteAsync(info, cancellationToken);
        }
        finally
        {
            Array.Clear(info);
        }
    }

    /// <summary>Checks a re-encrypted file against the original by comparing what they decrypt to, which
    /// catches damage that a size check misses.</summary>
    public static async Task<bool> VerifyAsync(string original, string encrypted, LibraryPassword password, CancellationToken cancellationToken = default) =>
        await Task.Run(async () =>
        {
            await using FileStream plain = File.OpenRead(original);
            await using EncryptedMediaStream decrypted = new(encrypted, password);
            if (plain.Length != decrypted.Length) return false;

            byte[] expected = await SHA256.HashDataAsync(plain, cancellationToken);
            byte[] actual = await SHA256.HashDataAsync(decrypted, cancellationToken);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }, cancellationToken);

    /// <summary>Decrypts an encrypted media file back to the file it was made from.</summary>
    public static async Task DecryptAsync(
        string source,
        string destination,
        LibraryPassword password,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await using EncryptedMediaStream input = new(source, password);
        await WriteCompleteAsync(destination, output => CopyAllAsync(input, output, progress, cancellationToken));
    }

    /// <summary>Decrypts an encrypted media file into a stream.</summary>
    public static async Task DecryptAsync(
        string source,
        Stream destination,
        LibraryPassword password,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await using EncryptedMediaStream input = new(source, password);
        await CopyAllAsync(input, destination, progress, cancellationToken);
    }

    private static async Task CopyAllAsync(EncryptedMediaStream input, Stream output, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // A file that has not been written in full decrypts to less than it claims.
        if (await CopyAsync(input, output, null, progress, cancellationToken) != input.Length)
            throw new InvalidDataException("The file is cut short.");
    }

    /// <summary>Writes <paramref name="write"/> into <paramref name="destination"/> with the part extension, then
    /// moves it onto <paramref name="destination"/> only once it is complete, so nothing reads a file that
    /// is still being written and a failure leaves no partial file behind.</summary>
    public static async Task WriteCompleteAsync(string destination, Func<Stream, Task> write)
    {
        string part = destination + PartExtension;
        FileStream output = new(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
        try
        {
            await write(output);
            await output.DisposeAsync();
            File.Move(part, destination, overwrite: false);
        }
        catch
        {
            try
            {
                await output.DisposeAsync();
            }
            finally
            {
                File.Delete(part);
            }

            throw;
        }
    }

    private delegate void Transform(long offset, Span<byte> data);

    private static async Task<long> CopyAsync(Stream input, Stream output, Transform? transform, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[BufferSize];
        long total = input.Length - input.Position;
        long done = 0;

        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            transform?.Invoke(done, buffer.AsSpan(0, read));
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            progress?.Report(total > 0 ? (double)done / total : 1);
        }

        return done;
    }
}

/// <summary>A source that changed while an encrypted file was being written, which an encryption can be
/// asked to retry: the file was not damaged, only read at the wrong moment.</summary>
public sealed class SourceChangedException()
    : IOException("The file changed while it was encrypted.");

using System.Buffers.Binary;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>Writes media into an encrypted file as it is made, such as a recording, which a muxer writes and
/// seeks in like a file. It is written with the part extension and moved onto its name only once it is
/// complete.</summary>
public sealed class EncryptedMediaWriter : Stream
{
    private const int BufferSize = 64 * 1024;

    private readonly FileStream _file;
    private readonly string _destination;
    private readonly string _name;
    private readonly AesCtr _ctr;
    private readonly long _start;
    private readonly byte[] _buffer = new byte[BufferSize];
    private bool _completed;

    private EncryptedMediaWriter(FileStream file, string destination, string name, EncryptedFileHeader header)
    {
        _file = file;
        _destination = destination;
        _name = name;
        _ctr = new AesCtr(header.EncryptionKey, header.Nonce);
        _start = file.Position;
    }

    /// <summary>Starts an encrypted file at <paramref name="destination"/> with the part extension.</summary>
    /// <param name="name">The name recorded in the encrypted file.</param>
    public static async Task<EncryptedMediaWriter> CreateAsync(string destination, string name, LibraryPassword password)
    {
        (EncryptedFileHeader header, byte[] headerBytes) = await Task.Run(() =>
        {
            EncryptedFileHeader created = EncryptedFileHeader.Create(password, null, out byte[] bytes);
            return (created, bytes);
        });

        string part = destination + MediaFileEncryptor.PartExtension;
        FileStream file = new(part, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            // The lengths are not known until the end: they are written over this placeholder then.
            await file.WriteAsync(headerBytes);
            await file.WriteAsync(new byte[MediaFileEncryptor.LengthsSize]);
            return new EncryptedMediaWriter(file, destination, name, header);
        }
        catch
        {
            await file.DisposeAsync();
            File.Delete(part);
            throw;
        }
    }

    public override bool CanRead => false;

    public override bool CanSeek => true;

    public override bool CanWrite => true;

    /// <summary>The length of the media written so far.</summary>
    public override long Length => _file.Length - _start;

    public override long Position
    {
        get => _file.Position - _start;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _file.Position = _start + value;
        }
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <summary>Encrypts and writes the media at the current position.</summary>
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        while (!buffer.IsEmpty)
        {
            Span<byte> chunk = _buffer.AsSpan(0, Math.Min(buffer.Length, _buffer.Length));
            buffer[..chunk.Length].CopyTo(chunk);
            _ctr.Transform(MediaFileEncryptor.LengthsSize + Position, chunk);
            _file.Write(chunk);
            buffer = buffer[chunk.Length..];
        }
    }

    public override long Seek(long offset, SeekOrigin origin) =>
        Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => Position + offset,
            _ => Length + offset,
        };

    public override void Flush() => _file.Flush();

    public override void SetLength(long value) => _file.SetLength(_start + value);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>Writes the lengths and the info, and moves the file onto its name.</summary>
    /// <returns><see langword="false"/>, and nothing kept, when no media was written.</returns>
    public async Task<bool> CompleteAsync(MediaDetails details)
    {
        long length = Length;
        if (length == 0)
        {
            Dispose();
            return false;
        }

        MediaInfo media = new(_name, DateTimeOffset.UtcNow, details.Duration, details.Thumbnails ?? [])
        {
            HasAudio = details.HasAudio,
            HasVideo = details.HasVideo,
            StartFrame = details.StartFrame,
        };
        byte[] info = media.ToBytes();
        try
        {
            byte[] lengths = new byte[MediaFileEncryptor.LengthsSize];
            BinaryPrimitives.WriteInt32LittleEndian(lengths, info.Length);
            BinaryPrimitives.WriteInt64LittleEndian(lengths.AsSpan(4), length);
            _ctr.Transform(0, lengths);
            _ctr.Transform(MediaFileEncryptor.LengthsSize + length, info);

            _file.Position = _start + length;
            await _file.WriteAsync(info);
            _file.Position = _start - MediaFileEncryptor.LengthsSize;
            await _file.WriteAsync(lengths);
            await _file.DisposeAsync();
            File.Move(_destination + MediaFileEncryptor.PartExtension, _destination, overwrite: false);
            _completed = true;
        }
        finally
        {
            Array.Clear(info);
        }

        Dispose();
        return true;
    }

    /// <summary>Closes the file; one that was not completed is deleted.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _ctr.Dispose();
                _file.Dispose();
            }
            finally
            {
                if (!_completed)
                    File.Delete(_destination + MediaFileEncryptor.PartExtension);
            }
        }

        base.Dispose(disposing);
    }
}

using System.Text;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>Details about the media, stored inside its encrypted file.</summary>
public sealed record MediaInfo(
    string OriginalFileName,
    DateTimeOffset EncryptedAt,
    TimeSpan Duration,
    IReadOnlyList<byte[]> Thumbnails)
{
    /// <summary>Never more than this many, so the details never grow large.</summary>
    public const int MaxThumbnails = 16;

    /// <summary>The most the detail block is allowed to be.</summary>
    internal const int MaxSize = 8 * 1024 * 1024;

    /// <summary>
    /// The limit counts UTF-8 bytes, not characters.
    /// </summary>
    private const int MaxNameBytes = 4096;

    /// <summary>Whether the media has anything to hear.</summary>
    public bool HasAudio { get; init; } = true;

    /// <summary>Whether the media has anything to see.</summary>
    public bool HasVideo { get; init; } = true;

    /// <summary>When the file expires, or <see langword="null"/> when it does not.</summary>
    /// <remarks>The clock is this device's, so an expiry is a policy rather than a protection.</remarks>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>The first frame of the video, or <see langword="null"/> if it has none.</summary>
    public byte[]? StartFrame { get; init; }

    /// <summary>Whether the file has expired and should not be playable.</summary>
    public bool IsExpired => ExpiresAt is { } at && at <= DateTimeOffset.UtcNow;

    /// <summary>Whether the media is a video, an audio file or a photo.</summary>
    public MediaKind Kind => KindOf(OriginalFileName);

    /// <summary>Whether a file name has a known media extension: any photo or audio extension, or a known
    /// video one.</summary>
    public static bool IsKnownMedia(string fileName) =>
        KindOf(fileName) != MediaKind.Video
        || Path.GetExtension(fileName).ToLowerInvariant() is
            ".mp4" or ".mpg" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".wmv" or ".mts"
            or ".3gp" or ".ogv" or ".flv" or ".webm" or ".mpeg" or ".m2ts" or ".ts";

    /// <summary>How a file is told apart from a video, by its extension. An unknown one counts as a video.</summary>
    public static MediaKind KindOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" or ".png" or ".heic" or ".heif" or ".webp" or ".tif" or ".tiff" or ".gif" or ".bmp" or ".dng" => MediaKind.Photo,
        ".mp3" or ".m4a" or ".aac" or ".wav" or ".flac" or ".ogg" or ".opus" or ".aif" or ".aiff" or ".amr" or ".wma" => MediaKind.Audio,
        _ => MediaKind.Video,
    };

    internal byte[] ToBytes()
    {
        byte[] name = Encoding.UTF8.GetBytes(OriginalFileName);
        if (name.Length > MaxNameBytes || Thumbnails.Count > MaxThumbnails)
            throw new ArgumentException("The file name is too long or there are too many thumbnails.");

        // Measured before anything is written, so the buffer is the record's own size and nothing is
        // reallocated as the frames are added.
        long length = 25 + name.Length + (ExpiresAt is null ? 0 : 8) + (StartFrame is null ? 0 : 4 + StartFrame.Length);
        // The fixed 25 bytes are the name length (4), the encryption time (8), the duration (8),
        // the flags (1) and the thumbnail count (4). Each picture then adds a 4-byte length before
        // its bytes.
        foreach (byte[] thumbnail in Thumbnails)
            length += 4 + (thumbnail ?? throw new ArgumentException("A thumbnail is null.")).Length;
        if (length > MaxSize)
            throw new ArgumentException("The thumbnails are too large.");

        byte[] bytes = new byte[length];
        using MemoryStream buffer = new(bytes);
        using BinaryWriter writer = new(buffer);
        writer.Write(name.Length);
        writer.Write(name);
        writer.Write(EncryptedAt.ToUnixTimeMilliseconds());
        // The cast truncates toward zero, so any fraction of a millisecond is lost on the way
        // through.
        writer.Write((long)Duration.TotalMilliseconds);
        // Bit 1 means audio and bit 4 a start frame, but bit 2 is set when there is no video, so a
        // flags byte of 0 reads back as video without audio. With audio, video and a start frame
        // the byte is 1 | 0 | 4 = 5.
        writer.Write((byte)((HasAudio ? 1 : 0) | (HasVideo ? 0 : 2) | (StartFrame is null ? 0 : 4)));
        writer.Write(Thumbnails.Count);
        foreach (byte[] thumbnail in Thumbnails)
        {
            writer.Write(thumbnail.Length);
            writer.Write(thumbnail);
        }

        if (StartFrame is { } start)
        {
            writer.Write(start.Length);
            writer.Write(start);
        }

        // Last, so a record without an expiry simply ends before it.
        if (ExpiresAt is { } at)
            writer.Write(at.ToUnixTimeMilliseconds());

        writer.Flush();
        // The buffer was sized up front, so a mismatch here means the measurement above no longer
        // matches the fields written.
        if (buffer.Position != length)
            throw new InvalidOperationException("The record's size and its fields disagree.");

        return bytes;
    }

    /// <summary>
    /// Fields are read in the exact order ToBytes writes them, so a change to one must be made in
    /// the other.
    /// </summary>
    internal static MediaInfo FromBytes(byte[] bytes)
    {
        try
        {
            using BinaryReader reader = new(new MemoryStream(bytes));
            int nameLength = reader.ReadInt32();
            if (nameLength is < 0 or > MaxNameBytes)
                throw new InvalidDataException("The file header is damaged.");

            // Only the last path segment is kept, so a stored name can never carry folders back
            // out.
            string name = Path.GetFileName(Encoding.UTF8.GetString(ReadBytes(reader, nameLength)));
            // A name made of nothing but the folders it came from has no file to name.
            if (name.Length == 0)
                throw new InvalidDataException("The file header is damaged.");

            // An out-of-range timestamp or duration throws here and is turned into a damaged
            // header below.
            DateTimeOffset encryptedAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64());
            TimeSpan duration = TimeSpan.FromMilliseconds(reader.ReadInt64());
            byte flags = reader.ReadByte();

            int count = reader.ReadInt32();
            if (count is < 0 or > MaxThumbnails)
                throw new InvalidDataException("The file header is damaged.");

            byte[][] thumbnails = new byte[count][];
            for (int i = 0; i < count; i++)
                thumbnails[i] = ReadFrame(reader, bytes.Length);

            // Present only when the flags say so.
            byte[]? start = (flags & 4) != 0 ? ReadFrame(reader, bytes.Length) : null;

            // Written last, so a record without an expiry simply ends before it.
            DateTimeOffset? expiresAt = reader.BaseStream.Position < bytes.Length
                ? DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64())
                : null;

            return new MediaInfo(name, encryptedAt, duration, thumbnails) { HasAudio = (flags & 1) != 0, HasVideo = (flags & 2) == 0, ExpiresAt = expiresAt, StartFrame = start };
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentOutOfRangeException or OverflowException)
        {
            // A record whose fields run past its end or out of range is a damaged header.
            throw new InvalidDataException("The file header is damaged.", e);
        }
    }

    /// <summary>Reads a length and the bytes that follow it, which is how every picture in the header is
    /// kept, so that the reading of one cannot walk past the record however large it claims to be.</summary>
    private static byte[] ReadFrame(BinaryReader reader, int total)
    {
        int length = reader.ReadInt32();
        // The claimed length is checked against the whole record before anything is allocated.
        // ReadExactly then throws EndOfStreamException if fewer bytes remain, and that is reported
        // as a damaged header.
        if (length is < 0 || length > total)
            throw new InvalidDataException("The file header is damaged.");

        return ReadBytes(reader, length);
    }

    private static byte[] ReadBytes(BinaryReader reader, int count)
    {
        byte[] bytes = new byte[count];
        reader.BaseStream.ReadExactly(bytes);
        return bytes;
    }
}

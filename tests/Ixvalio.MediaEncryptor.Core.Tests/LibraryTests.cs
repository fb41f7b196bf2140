/*
 * Exercises the core library end to end in a fresh temporary folder. Files are encrypted from
 * random bytes and then scanned, judged, decrypted, shared, verified, indexed into albums,
 * recorded through a writer and read back by seeking. Each test gets its own folder and password
 * from the fields, and Dispose disposes the password and deletes the folder, so no test sees
 * another's files. Several tests damage written files by truncating them past PayloadAt or by
 * flipping bytes, then check how scanning, reading and decrypting report that damage.
 */
using System.Security.Cryptography;
using Xunit;

namespace Ixvalio.MediaEncryptor.Core.Tests;

/// <summary>The jobs of a library folder, through the core as the app calls it.</summary>
public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// Offset where the encrypted payload begins, after the header and the lengths block.
    /// Truncations and byte flips below are measured from here so that they land inside the payload
    /// rather than the header.
    /// </summary>
    private const int PayloadAt = MediaFileEncryptor.HeaderSize + MediaFileEncryptor.LengthsSize;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts in its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lenc-").FullName;
    /// <summary>
    /// The same text and count rebuild a password that opens these files, as the scan and
    /// wrong-password tests rely on.
    /// </summary>
    private readonly LibraryPassword _password = new("correct horse", 1000);

    /// <summary>
    /// The recursive delete also removes any part files a test leaves behind.
    /// </summary>
    public void Dispose()
    {
        _password.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// EncryptAsync overwrites this file on each call, and the verify and hint tests reuse it as
    /// the plain source.
    /// </summary>
    private string Plain => Path.Combine(_folder, "clip.mp4");

    /// <summary>
    /// Writes random media of the given length to Plain and encrypts it under a fresh name from
    /// CreateFileName. It returns the encrypted path together with the original bytes for later
    /// comparison, and falls back to the fixture password and MediaDetails.Unknown.
    /// </summary>
    private async Task<(string Path, byte[] Media)> EncryptAsync(int length, MediaDetails? details = null, LibraryPassword? password = null)
    {
        byte[] media = RandomNumberGenerator.GetBytes(length);
        await File.WriteAllBytesAsync(Plain, media);
        string path = Path.Combine(_folder, MediaFileEncryptor.CreateFileName());
        await MediaFileEncryptor.EncryptAsync(Plain, path, password ?? _password, details ?? MediaDetails.Unknown);
        return (path, media);
    }

    /// <summary>
    /// Drains the stream from its current position, so a freshly opened stream yields the whole
    /// decrypted content.
    /// </summary>
    private static byte[] ReadAll(Stream stream)
    {
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    [Fact]
    public async Task EncryptedFileIsFoundByScanWithItsInfo()
    {
        // Every field set here, including the start frame, is checked again after the scan.
        MediaDetails details = new(TimeSpan.FromSeconds(42), [[1, 2, 3]], HasAudio: false, HasVideo: true) { StartFrame = [9] };
        (string path, _) = await EncryptAsync(3000, details);

        using LibraryPassword unlocked = new("correct horse", 1000);
        // A separate instance from the same text and count, so success shows the key follows from
        // those values alone.
        List<LibraryItem> items = MediaLibrary.Scan(_folder, unlocked, out int unreadable);

        // Passing hadFiles as true means an empty result would not count as open.
        Assert.Equal(UnlockVerdict.Open, MediaLibrary.Judge(items, unreadable, hadFiles: true));
        // The plain clip.mp4 in the same folder does not appear among the items.
        MediaInfo info = Assert.Single(items).Info!;
        // The original name comes from the source path given to EncryptAsync, not from the
        // encrypted file's own name.
        Assert.Equal(("clip.mp4", TimeSpan.FromSeconds(42), false, true), (info.OriginalFileName, info.Duration, info.HasAudio, info.HasVideo));
        Assert.Equal([1, 2, 3], Assert.Single(info.Thumbnails));
        Assert.Equal([9], info.StartFrame);

        // Once a file has opened, the library's next files reuse its salt rather than a new, slow key.
        (string next, _) = await EncryptAsync(10, password: unlocked);
        // Range ends are exclusive, so each comparison covers 16 bytes.
        Assert.Equal(File.ReadAllBytes(path)[12..28], File.ReadAllBytes(next)[12..28]);
        // Each file still has a nonce of its own, or the library would reuse one keystream.
        Assert.NotEqual(File.ReadAllBytes(path)[28..44], File.ReadAllBytes(next)[28..44]);
    }

    [Fact]
    public async Task WrongPasswordOpensNothing()
    {
        (string path, _) = await EncryptAsync(100);
        using LibraryPassword wrong = new("wrong horse", 1000);

        // With the wrong password the file is still listed, but its Info is null.
        List<LibraryItem> items = MediaLibrary.Scan(_folder, wrong, out int unreadable);

        Assert.Null(Assert.Single(items).Info);
        Assert.Equal(UnlockVerdict.WrongPassword, MediaLibrary.Judge(items, unreadable, hadFiles: true));
        // Opening the stream directly with the wrong password throws instead of yielding
        // unreadable bytes.
        Assert.Throws<CryptographicException>(() => new EncryptedMediaStream(path, wrong));
    }

    [Fact]
    public async Task DecryptGivesBackTheSameBytes()
    {
        (string path, byte[] media) = await EncryptAsync(1_500_001);
        // Round-trips 1,500,001 random bytes through DecryptAsync into a new plain file and
        // compares them byte for byte.
        string back = Path.Combine(_folder, "back.mp4");

        await MediaFileEncryptor.DecryptAsync(path, back, _password);

        Assert.Equal(media, File.ReadAllBytes(back));
    }

    [Fact]
    public async Task SharedFileOpensUnderTheOtherPasswordWithItsHintAndTheEarlierExpiry()
    {
        (string path, byte[] media) = await EncryptAsync(5000);
        using LibraryPassword friend = new("friend", 1000);
        DateTimeOffset soon = DateTimeOffset.UtcNow.AddDays(1);
        // The three shares form a chain: from the fixture password to friend with a hint and an
        // expiry one day away, then friend to friend with no hint and a later expiry, then with an
        // expiry already past.
        string shared = Path.Combine(_folder, "shared.lenc"), later = Path.Combine(_folder, "later.lenc"), past = Path.Combine(_folder, "past.lenc");

        await MediaFileEncryptor.ShareAsync(path, _password, shared, friend, "our dog", soon);
        // Asking for an expiry nine days later still keeps the earlier one, as the ExpiresAt check
        // shows.
        await MediaFileEncryptor.ShareAsync(shared, friend, later, friend, null, soon.AddDays(9));
        await MediaFileEncryptor.ShareAsync(later, friend, past, friend, null, DateTimeOffset.UtcNow.AddDays(-1));

        Assert.Equal("our dog", MediaFileEncryptor.ReadHint(shared));
        // A null hint on re-share leaves the new file without a hint.
        Assert.Null(MediaFileEncryptor.ReadHint(later));
        // A plain file has no hint, and ReadHint returns null instead of throwing.
        Assert.Null(MediaFileEncryptor.ReadHint(Plain));
        // Once shared, the copy no longer opens under the original password.
        Assert.Throws<CryptographicException>(() => new EncryptedMediaStream(shared, _password));
        using (EncryptedMediaStream stream = new(later, friend))
        {
            // Comparing as Unix milliseconds leaves sub-millisecond ticks out of the check.
            Assert.Equal(soon.ToUnixTimeMilliseconds(), stream.Info.ExpiresAt?.ToUnixTimeMilliseconds());
            Assert.False(stream.Info.IsExpired);
            Assert.Equal(media, ReadAll(stream));
        }

        // A past expiry does not stop the stream from opening; only IsExpired reports it.
        using (EncryptedMediaStream stream = new(past, friend))
            Assert.True(stream.Info.IsExpired);
    }

    [Fact]
    public async Task VerifyTellsTheOriginalFromAChangedOne()
    {
        (string path, byte[] media) = await EncryptAsync(2000);
        // The untouched plain file matches its encrypted copy under the password.
        Assert.True(await MediaFileEncryptor.VerifyAsync(Plain, path, _password));

        // Flipping the lowest bit of a single byte is enough for VerifyAsync to return false
        // rather than throw.
        media[1000] ^= 1;
        await File.WriteAllBytesAsync(Plain, media);
        Assert.False(await MediaFileEncryptor.VerifyAsync(Plain, path, _password));
    }

    [Fact]
    public async Task AlbumsAndCoversAreSavedAndLoaded()
    {
        LibraryIndex index = LibraryIndex.Load(_folder, _password);
        // Add returns true for a new name and trims it, since the reloaded Names hold "Trips".
        Assert.True(index.Add(" Trips "));
        index.Add("Work");
        index.Move("x/a.lenc", "Work");
        await index.SaveAsync(_folder, _password);
        // The second save rewrites the index, and only one index file exists afterwards.
        index.Move("a.lenc", "Trips");
        index.SetCover("a.lenc", [1, 2]);
        await index.SaveAsync(_folder, _password);

        LibraryIndex loaded = LibraryIndex.Load(_folder, _password);
        Assert.Equal(["Trips", "Work"], loaded.Names);
        Assert.Equal("Trips", loaded.AlbumOf("a.lenc"));
        Assert.Equal([1, 2], loaded.CoverOf("a.lenc"));
        string file = Assert.Single(Directory.GetFiles(_folder, "*" + LibraryIndex.Extension));
        using (LibraryPassword wrong = new("wrong horse", 1000))
            Assert.Empty(LibraryIndex.Load(_folder, wrong).Names);

        // An album file of this password that was just written and is cut short, here inside its albums, may still be syncing.
        using (FileStream stream = File.OpenWrite(file))
            stream.SetLength(PayloadAt + 10);
        // A truncated index under the right password throws IOException instead of being read as
        // empty.
        Assert.Throws<IOException>(() => LibraryIndex.Load(_folder, _password));
    }

    [Fact]
    public async Task RecordingIsReadBackAsWritten()
    {
        string destination = Path.Combine(_folder, MediaFileEncryptor.CreateFileName());
        byte[] media = RandomNumberGenerator.GetBytes(200_000);
        // Until CompleteAsync succeeds, output goes to a part file beside the destination.
        EncryptedMediaWriter writer = await EncryptedMediaWriter.CreateAsync(destination, "VID_1.mp4", _password);

        // As a muxer does: a placeholder first, the rest, then back to fill the placeholder in.
        writer.Write(new byte[8]);
        writer.Write(media, 8, media.Length - 8);
        writer.Seek(0, SeekOrigin.Begin);
        writer.Write(media, 0, 8);
        Assert.True(await writer.CompleteAsync(new MediaDetails(TimeSpan.FromSeconds(3), [[7]], false, true)));

        // On success the part file is gone and only the destination remains.
        Assert.False(File.Exists(destination + MediaFileEncryptor.PartExtension));
        using EncryptedMediaStream stream = new(destination, _password);
        Assert.Equal(("VID_1.mp4", TimeSpan.FromSeconds(3), false), (stream.Info.OriginalFileName, stream.Info.Duration, stream.Info.HasAudio));
        // The full comparison shows that the seek back and the overwrite landed at offset zero.
        Assert.Equal(media, ReadAll(stream));
    }

    [Fact]
    public async Task UnfinishedRecordingLeavesNothing()
    {
        string destination = Path.Combine(_folder, MediaFileEncryptor.CreateFileName());
        EncryptedMediaWriter empty = await EncryptedMediaWriter.CreateAsync(destination, "VID_1.mp4", _password);
        // Completing with nothing written returns false and leaves the folder empty.
        Assert.False(await empty.CompleteAsync(MediaDetails.Unknown));
        Assert.Empty(Directory.GetFiles(_folder));

        EncryptedMediaWriter dropped = await EncryptedMediaWriter.CreateAsync(destination, "VID_2.mp4", _password);
        dropped.Write(new byte[10]);
        // Disposing without completing also removes the partial output.
        dropped.Dispose();
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task CutShortFileIsDamagedAndStopsDecrypting()
    {
        (string path, byte[] media) = await EncryptAsync(10_000);
        // The stream is opened before the file is truncated, so the cut happens mid-read.
        using (EncryptedMediaStream stream = new(path, _password))
        {
            // Cut while it is read, as a sync provider may.
            using (FileStream file = new(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                file.SetLength(PayloadAt + 6000);
            // Reading returns exactly the 6000 bytes still present and then stops, setting
            // IsCutShort instead of throwing.
            Assert.Equal(media[..6000], ReadAll(stream));
            Assert.True(stream.IsCutShort);
        }

        // Stream.Null discards the output, so only the exception and its message are checked.
        InvalidDataException error = await Assert.ThrowsAsync<InvalidDataException>(() => MediaFileEncryptor.DecryptAsync(path, Stream.Null, _password));
        Assert.Contains("cut short", error.Message);

        List<LibraryItem> items = MediaLibrary.Scan(_folder, _password, out int unreadable);
        // A damaged file still counts as opened, so Judge reports Open.
        Assert.True(Assert.Single(items).Damaged);
        Assert.Equal(UnlockVerdict.Open, MediaLibrary.Judge(items, unreadable, hadFiles: true));
    }

    [Fact]
    public async Task ScanTellsDamagedFilesFromUntiedOnes()
    {
        (string path, _) = await EncryptAsync(100);
        byte[] bytes = File.ReadAllBytes(path);
        Assert.True(MediaFileEncryptor.IsEncryptedStart(bytes));
        bytes[4]++;
        // Changing byte 4 makes the start check fail, and this copy and the random file are both
        // reported Untied.
        Assert.False(MediaFileEncryptor.IsEncryptedStart(bytes));
        File.WriteAllBytes(Path.Combine(_folder, "newer.lenc"), bytes);
        File.WriteAllBytes(Path.Combine(_folder, "other.lenc"), RandomNumberGenerator.GetBytes(500));
        // Byte 4 is restored so the original passes the start check again; the flip inside its
        // info then makes it Damaged rather than Untied.
        bytes[4]--;
        bytes[PayloadAt + 100 + 3] ^= 0x80; // the sign of the info's name length
        File.WriteAllBytes(path, bytes);

        List<LibraryItem> items = MediaLibrary.Scan(_folder, _password, out int unreadable);

        Assert.True(items.Single(item => item.Path == path).Damaged);
        Assert.All(items.Where(item => item.Path != path), item => Assert.True(item.Untied));
        Assert.Equal(UnlockVerdict.Open, MediaLibrary.Judge(items, unreadable, hadFiles: true));
        // With only untied items in the list, Judge returns Untied.
        Assert.Equal(UnlockVerdict.Untied, MediaLibrary.Judge(items.Where(item => item.Untied).ToList(), unreadable, hadFiles: true));
    }

    [Fact]
    public void JudgeTellsWhatAFailedUnlockMeans()
    {
        LibraryItem locked = new("a.lenc", 1, null), untied = new("b.lenc", 1, null, Untied: true);

        // Locked items with a nonzero unreadable count give Unreadable; with none unreadable they
        // give WrongPassword, even beside an untied item.
        Assert.Equal(UnlockVerdict.Unreadable, MediaLibrary.Judge([locked], 1, hadFiles: true));
        Assert.Equal(UnlockVerdict.WrongPassword, MediaLibrary.Judge([locked, untied], 0, hadFiles: true));
        // An empty list means Emptied only when the folder held files before.
        Assert.Equal(UnlockVerdict.Emptied, MediaLibrary.Judge([], 0, hadFiles: true));
        Assert.Equal(UnlockVerdict.Open, MediaLibrary.Judge([], 0, hadFiles: false));
    }

    [Fact]
    public async Task ScanClearsStalePartsOnly()
    {
        // The stale file is backdated two minutes and the fresh one is left new. The live
        // recording's part file is backdated too, yet it survives because its writer is still
        // open.
        string stale = Path.Combine(_folder, "a.lenc.part"), fresh = Path.Combine(_folder, "b.llib.part");
        File.WriteAllBytes(stale, [1]);
        File.WriteAllBytes(fresh, [1]);
        File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddMinutes(-2));
        string recording = Path.Combine(_folder, "c.lenc");
        using EncryptedMediaWriter writer = await EncryptedMediaWriter.CreateAsync(recording, "VID_1.mp4", _password);
        File.SetLastWriteTimeUtc(recording + MediaFileEncryptor.PartExtension, DateTime.UtcNow.AddMinutes(-2));

        MediaLibrary.Scan(_folder, _password, out _);

        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(fresh));
        Assert.True(File.Exists(recording + MediaFileEncryptor.PartExtension));
    }

    [Fact]
    public async Task SeekReadsFromTheMiddleOfThePayload()
    {
        (string path, byte[] media) = await EncryptAsync(200_000);
        using EncryptedMediaStream stream = new(path, _password);
        byte[] read = new byte[70_000];

        // Seeks into the payload at an arbitrary offset and reads 70,000 bytes from there.
        stream.Seek(100_003, SeekOrigin.Begin);
        stream.ReadExactly(read);
        Assert.Equal(media[100_003..170_003], read);

        // Seeking to -10 from the end leaves 10 bytes: Read returns 10, then 0 at end of stream.
        stream.Seek(-10, SeekOrigin.End);
        Assert.Equal(10, stream.Read(read));
        Assert.Equal(media[^10..], read[..10]);
        Assert.Equal(0, stream.Read(read));
    }
}

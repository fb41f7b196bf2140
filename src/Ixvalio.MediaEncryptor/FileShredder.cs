using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Wipes a file: overwrites its bytes with random ones, then deletes it.
/// </summary>
public static class FileShredder
{
    const int Chunk = 1 << 20;

    /// <summary>
    /// Overwrites the file once and deletes it. <paramref name="started"/> is called before the first
    /// byte changes; IO and permission errors reach the caller.
    /// </summary>
    public static async Task WipeAsync(string path, Action started)
    {
        // FileShare.None keeps other openers out during the overwrite. A buffer size of 1 turns
        // off FileStream's own buffering.
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
        {
            var length = stream.Length;
            // At most 1 MiB. An empty file gets a zero-length buffer, skips the loop and is only
            // deleted.
            var buffer = new byte[(int)Math.Min(Chunk, length)];
            started();
            for (long done = 0; done < length; done += buffer.Length)
            {
                RandomNumberGenerator.Fill(buffer);
                // The last write is cut to what is left, so the file never grows: 2.5 MiB is
                // written as 1, 1, then 0.5 MiB.
                await stream.WriteAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - done)));
            }
            // Flushes to disk before the delete so the random bytes reach storage, not only the
            // cache.
            stream.Flush(flushToDisk: true);
        }
        File.Delete(path);
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace Ixvalio.MediaEncryptor.Core;

/// Names the albums (logical folders) of the decrypted media library. The index is just another .llib file,
/// holder of the inner name "library.json", encrypted with the password like any media: nothing about the
/// collection's structure or association with files ever reaches the disk in clear.
///
/// It is written as a new file in place of the previous one, which is deleted. The deletion is attempted
/// only after the writing; a file that cannot be deleted stays and is tried again on the next save.
public sealed class LibraryIndex
{
	public const string Extension = ".llib";
	
	/// How much a "truncated container" is waited to be actually just a container in the course of being synced.
	internal static readonly TimeSpan SyncWait = TimeSpan.FromHours(24);

	private const string InnerName = "library.json";
	
	private readonly SortedDictionary<string, SortedSet<string>> _albums =
		new(StringComparer.CurrentCultureIgnoreCase);
	private readonly Dictionary<string, byte[]> _covers =
		new(StringComparer.OrdinalIgnoreCase);
	private readonly List<string> _paths = [];

	public IReadOnlyCollection<string> Names => _albums.Keys;

	public static LibraryIndex Load(string folder, LibraryPassword password)
	{
		LibraryIndex index = new();
		DateTimeOffset newest = DateTimeOffset.MinValue;
		
		foreach (string path in Directory.EnumerateFiles(folder, "*" + Extension))
		{
			try
			{
				using EncryptedMediaStream container = new(path, password);
				Contents? contents =
					JsonSerializer.Deserialize<Contents>(container);
				
				index._paths.Add(path);
				
				if (container.Info.EncryptedAt <= newest) continue; // older indexes are skipped; the next save deletes them
				
				newest = container.Info.EncryptedAt;
				index._albums.Clear();
				
				foreach ((string album, string[]? names) in contents?.Albums ?? [])
				{
					index._albums[album] = new SortedSet<string>(names ?? [], StringComparer.OrdinalIgnoreCase);
				}

				index._covers.Clear();
				foreach ((string name, byte[]? jpeg) in contents?.Covers ?? [])
				{
					if (jpeg != null) index._covers[name] = jpeg;
				}
			}
			catch (Exception ex) when (ex is CryptographicException or InvalidDataException
											or JsonException)
			{
				// A truncated container that was written recently and whose header opens with this password
				// is likely still being uploaded by a sync provider: that is reported instead of being skipped.
				// Any other unreadable file is skipped.
				if (ex is InvalidDataException
				    && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < SyncWait
				    && MediaLibrary.HeaderOpens(path, password))
				{
					throw new IOException("An album file of this password is cut short: it may still be syncing.", ex);
				}
			}
		}

		return index;
	}

	public bool Add(string name)
	{
		name = name.Trim();
		return name.Length > 0 && _albums.TryAdd(name, new SortedSet<string>(StringComparer.OrdinalIgnoreCase));
	}
	
	public string? AlbumOf(string file)
	{
		string name = Path.GetFileName(file);
		return _albums.FirstOrDefault(album => album.Value.Contains(name)).Key;
	}

	public void Move(string file, string? album)
	{
		string name = Path.GetFileName(file);
		foreach (SortedSet<string> members in _albums.Values) members.Remove(name);
		if (album != null) _albums[album].Add(name);
	}

	public void Forget(string file)
	{
		foreach (SortedSet<string> album in _albums.Values) album.Remove(Path.GetFileName(file));
		_covers.Remove(Path.GetFileName(file));
	}
	
	/// JPEG thumbnail used in place of the frame, if the player chose one.
	public byte[]? CoverOf(string file) => _covers.GetValueOrDefault(Path.GetFileName(file));
	
	/// null clears the choice and falls back on the frame.
	public void SetCover(string file, byte[]? jpeg) => _covers[Path.GetFileName(file)] = jpeg!;

	public async Task SaveAsync(string folder, LibraryPassword password)
	{
		Contents contents = new(
			_albums.ToDictionary(album => album.Key, album => album.Value.ToArray()),
			_covers.ToDictionary(cover => cover.Key, cover => cover.Value));
		byte[] json = JsonSerializer.SerializeToUtf8Bytes(contents);

		string path = Path.Combine(folder, Path.ChangeExtension(MediaFileEncryptor.CreateFileName(), Extension));
		await using MemoryStream input = new(json);
		await MediaFileEncryptor.EncryptAsync(input, InnerName, path, password, MediaDetails.Unknown);
		
		_paths.RemoveAll(old =>
		{
			try { File.Delete(old); return true; }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				return false;
			}
		});
		_paths.Add(path);
	}

	private sealed record Contents(
		Dictionary<string, string[]> Albums,
		Dictionary<string, byte[]> Covers);
}

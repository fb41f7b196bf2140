using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>Lists the encrypted containers that belong to one password, without decrypting their
/// payload.</summary>
/// <remarks>
/// A container that does not open under the password is left out of the info, so a wrong
/// password produces items without info rather than errors. Leftovers of an interrupted
/// write are cleared on the way through.
/// </remarks>
public static class MediaLibrary
{
	/// <summary>Part files younger than this may still belong to a running write and are left
	/// alone.</summary>
	private static readonly TimeSpan StalePart = TimeSpan.FromMinutes(1);

	public static List<LibraryItem> Scan(string folder, LibraryPassword password, out int unreadable)
	{
		unreadable = 0;
		foreach (var part in Directory.EnumerateFiles(folder, "*.lenc.part")
			.Concat(Directory.EnumerateFiles(folder, "*.llib.part")))
		{
			try
			{
				// A part file written within the last minute is skipped. For example, one written
				// 30 s ago is kept and one written 2 minutes ago is deleted.
				if (File.GetLastWriteTimeUtc(part) >= DateTime.UtcNow - StalePart)
					continue;

				// FileShare.None fails with IOException while any other handle is open, so a part
				// still held by a writer survives.
				using (new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.None)) { }
				File.Delete(part);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				// Locked by a writer that is still running, or not ours to delete.
			}
		}

		List<LibraryItem> items = [];
		foreach (var path in Directory.EnumerateFiles(folder, "*.lenc"))
		{
			MediaInfo? info = null;
			bool damaged = false;
			bool untied = false;
			long size;
			try
			{
				// The length is read outside the inner try. A missing or locked file then reaches
				// the outer handlers instead of counting as a wrong password.
				size = new FileInfo(path).Length;
				try
				{
					using var stream = new EncryptedMediaStream(path, password);
					info = stream.Info;
				}
				// The container does not open under this password.
				catch (CryptographicException)
				{
				}
				// Decrypted, but no usable header.
				catch (InvalidDataException)
				{
					// The header itself still reads under this password: the file is damaged.
					// Otherwise the header is what failed: the file is untied.
					if (HeaderOpens(path, password))
						damaged = true;
					else
						untied = true;
				}
			}
			catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
			{
				// Moved, renamed or deleted since the directory was listed.
				continue;
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				// Locked by another process or permission denied — not a wrong password.
				unreadable++;
				continue;
			}

			// Files that do not open under this password are still listed, with null info.
			items.Add(new LibraryItem(path, size, info, damaged, untied));
		}

		return items;
	}

	/// <summary>Whether this file's header reads under the password.</summary>
	internal static bool HeaderOpens(string path, LibraryPassword password)
	{
		Span<byte> head = stackalloc byte[MediaFileEncryptor.HeaderSize];
		using (FileStream stream = File.OpenRead(path))
			if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length)
				return false;

		try
		{
			EncryptedFileHeader.Read(head, password);
			return true;
		}
		catch (Exception e) when (e is InvalidDataException or CryptographicException)
		{
			return false;
		}
	}

	/// <summary>What the result of a scan means for the password that was typed.</summary>
	public static UnlockVerdict Judge(
		IReadOnlyCollection<LibraryItem> items, int unreadable, bool hadFiles)
	{
		// One item that decrypted, even a damaged one, proves the password.
		if (items.Any(item => item.Info is not null || item.Damaged))
			return UnlockVerdict.Open;
		// Locked files are reported before a wrong password, so a lock is not mistaken for a typo.
		if (unreadable > 0)
			return UnlockVerdict.Unreadable;
		if (items.Any(item => !item.Untied))
			return UnlockVerdict.WrongPassword;
		// No items but files seen means they vanished. No files at all is an empty folder, which
		// any password opens.
		return items.Count > 0 ? UnlockVerdict.Untied
			: hadFiles ? UnlockVerdict.Emptied : UnlockVerdict.Open;
	}
}

/// <summary>What a failed unlock means — each one calls for a different fix.</summary>
public enum UnlockVerdict
{
	Open,
	WrongPassword,
	Unreadable,
	Emptied,
	Untied, // opens under this password, but the header does not parse
}

namespace Ixvalio.MediaEncryptor;

using Ixvalio.MediaEncryptor.Core;

using Microsoft.Maui.Storage;

/// <summary>Save a file the user would want the location of, in the folder where downloads go.</summary>
internal static class Downloads {
	/// <summary>Writes the file completely before it appears under its name. On desktop the file goes to the user's Downloads folder, elsewhere to the app's data folder; a number is added to the name if it is already taken.</summary>
	public static async Task<string> SaveAsync (string name, Func<Stream, Task> write) {
		// The name is reserved before writing starts, so a save in progress is never given to a
		// second file.
		var path = UniquePath(Folder(), name);
		await MediaFileEncryptor.WriteCompleteAsync(path, write);
		return path;
	}

	static string Folder () {
		var folder = LibraryFolder.IsDesktop
			? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
			: FileSystem.Current.AppDataDirectory;
		Directory.CreateDirectory(folder);
		return folder;
	}

	static string UniquePath (string folder, string name) {
		var path = Path.Combine(folder, name);
		var stem = Path.GetFileNameWithoutExtension(name);
		var extension = Path.GetExtension(name);
		var n = 2;
		// A leftover partial file also blocks the name. For example, "clip.mp4" being taken gives
		// "clip (2).mp4", then "clip (3).mp4", always built from the original stem.
		while (Path.Exists(path) || Path.Exists(path + MediaFileEncryptor.PartExtension))
			path = Path.Combine(folder, $"{stem} ({n++}){extension}");
		return path;
	}
}

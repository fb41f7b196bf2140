using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor.Core;

/// <summary>What a library view knows about one encrypted file.</summary>
public sealed record LibraryItem(
	string Path,
	long Size,
	MediaInfo? Info,
	// The header decrypted under this password but its content could not be used.
	bool Damaged = false,
	// The container opened under this password, but its header did not parse.
	bool Untied = false
);

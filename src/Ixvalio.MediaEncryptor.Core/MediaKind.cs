namespace Ixvalio.MediaEncryptor.Core;

/// <summary>The kinds of media that can be encrypted.</summary>
public enum MediaKind
{
	/// <summary>
	/// Members take the implicit values 0, 1, 2, so reordering renumbers them.
	/// </summary>
	Video,
	Photo,
	Audio,
}

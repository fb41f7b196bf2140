namespace Ixvalio.MediaEncryptor.Core;

/// Informations derived from a readable media file: duration, thumbnails, presence of the streams.
public sealed record MediaDetails(
	TimeSpan Duration,
	IReadOnlyList<byte[]>? Thumbnails,
	bool HasAudio,
	bool HasVideo)
{
	/// JPEG of the first frame of the video, if any.
	public byte[]? StartFrame { get; init; }

	/// Identification failed: both an audio and a video stream are assumed.
	public static MediaDetails Unknown { get; } = new(TimeSpan.Zero, [], true, true);
}

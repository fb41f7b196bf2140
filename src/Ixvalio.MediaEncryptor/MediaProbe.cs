using Ixvalio.MediaEncryptor.Core;
using SkiaSharp;
using VisioForge.Core.MediaInfoReaderX;
using VisioForge.Core.Types.MediaInfo;

namespace Ixvalio.MediaEncryptor;

public static class MediaProbe
{
    const int FrameCount = 6;
    const int ThumbnailWidth = 320;
    const int JpegQuality = 75;

    /// <summary>
    /// Best-effort; throws only on cancellation. Frames are grabbed one at a time, each
    /// snapshot disposed before the next.
    /// </summary>
    public static async Task<MediaDetails> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            return await ReadDetailsAsync(path, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Every failure except cancellation becomes Unknown, so callers only need to catch
            // cancellation.
            return MediaDetails.Unknown;
        }
    }

  private static async Task<MediaDetails> ReadDetailsAsync(string path, CancellationToken cancellationToken)
  {
    MediaKind kind = MediaInfo.KindOf(path);
    if (kind == MediaKind.Photo)
    {
      // Stills need no media reader at all.
      using SKCodec? codec = SKCodec.Create(path);
      byte[]? thumb = codec is null ? null : Thumbnail(codec);
      // A photo has zero duration, a single thumbnail at most, and no audio.
      return new(TimeSpan.Zero, thumb is null ? [] : [thumb], false, false);
    }

    MediaInfoReaderX reader = new();
    if (!await reader.OpenAsync(path)) return MediaDetails.Unknown;
    MediaFileInfo info = reader.Info;
    TimeSpan duration = info.VideoStreams.Select(stream => stream.Duration)
        .Concat(info.AudioStreams.Select(stream => stream.Duration)).DefaultIfEmpty(TimeSpan.Zero).Max();
    bool hasAudio = info.AudioStreams.Count > 0;
    // Audio files and files with no video stream get their cover art instead of frames.
    if (kind == MediaKind.Audio || info.VideoStreams.Count == 0)
    {
      byte[]? thumb = CoverOf(path, info);
      return new(duration, thumb is null ? [] : [thumb], hasAudio, false);
    }

    List<byte[]> thumbs = [];
    for (int i = 0; i < FrameCount; i++)
    {
      cancellationToken.ThrowIfCancellationRequested();
      // Frames sit at the middle of six equal slices: for 60 s that is 5, 15, 25, 35, 45 and 55 s,
      // so neither end is taken.
      TimeSpan at = duration > TimeSpan.Zero ? duration * (i + 0.5) / FrameCount : TimeSpan.Zero;
      using SKBitmap? snapshot = MediaInfoReaderX.GetFileSnapshotSKBitmap(path, at, cancellationToken: cancellationToken);
      if (snapshot is not null) thumbs.Add(Encode(snapshot));
      // No first frame means none will follow; at zero duration every position is the same frame.
      if (snapshot is null && i == 0 || duration == TimeSpan.Zero) break;
    }
    // At zero duration the one frame already grabbed doubles as the start frame; otherwise the
    // start is grabbed separately, since no thumbnail falls at zero.
    byte[]? startFrame = duration == TimeSpan.Zero ? thumbs.FirstOrDefault() : null;
    if (duration > TimeSpan.Zero)
    {
      using SKBitmap? first = MediaInfoReaderX.GetFileSnapshotSKBitmap(path, TimeSpan.Zero, cancellationToken: cancellationToken);
      startFrame = first is null ? null : Encode(first);
    }
    return new(duration, thumbs, hasAudio, true) { StartFrame = startFrame };
  }

  /// <summary>
  /// The codec's first frame as a downsampled JPEG (EXIF orientation applied), or null if
  /// SkiaSharp can't decode it.
  /// </summary>
  public static byte[]? Thumbnail(SKCodec codec)
  {
    using SKBitmap? bitmap = SKBitmap.Decode(codec, ScaledInfo(codec));
    return bitmap is null ? null : Encode(bitmap, codec.EncodedOrigin);
  }

  // Decode at reduced size where the codec supports it — full decode of a 24MP photo is
  // tens of MB of pixels for a 320px thumbnail.
  private static SKImageInfo ScaledInfo(SKCodec codec)
  {
    // Width as displayed: for a turned photo, that is its stored height.
    int displayWidth = Artwork.IsTurned(codec.EncodedOrigin) ? codec.Info.Height : codec.Info.Width;
    // Decode to about 640 px wide, twice the thumbnail width, leaving Encode the final resize. A
    // 6000 px photo gives scale 640/6000 ≈ 0.107. Max(1) avoids dividing by zero.
    float scale = Math.Min(1f, 640f / Math.Max(1, displayWidth));
    return codec.Info.WithSize(codec.GetScaledDimensions(scale));
  }

  // Best effort; a cover that can't be read or decoded yields none.
  private static byte[]? CoverOf(string path, MediaFileInfo info)
  {
    try
    {
      // Prefer an "image" tag from the audio streams; without one, look for cover art inside the
      // file as MP4.
      string? encoded = info.AudioStreams.SelectMany(stream => stream.Tags).FirstOrDefault(t => t.Name == "image")?.Value;
      byte[]? cover;
      if (encoded is not null)
      {
        cover = Artwork.FromTag(encoded);
      }
      else
      {
        using FileStream stream = File.OpenRead(path);
        cover = Artwork.FromMp4(stream);
      }
      using SKBitmap? art = cover is null ? null : SKBitmap.Decode(cover);
      return art is null ? null : Encode(art);
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
      return null;
    }
  }

  public static byte[] Encode(SKBitmap bitmap, SKEncodedOrigin origin = SKEncodedOrigin.TopLeft)
  {
    bool turned = Artwork.IsTurned(origin);
    int sourceWidth = turned ? bitmap.Height : bitmap.Width;
    int sourceHeight = turned ? bitmap.Width : bitmap.Height;
    int width = Math.Min(ThumbnailWidth, sourceWidth);
    // Keeps the aspect ratio: 4000×3000 becomes 320×240. The long product avoids int overflow, and
    // Max(1) keeps a very wide image at least 1 px tall.
    int height = Math.Max(1, (int)((long)sourceHeight * width / sourceWidth));
    // Resize works on stored pixels, so for a turned source the sizes swap back before Upright
    // rotates the result.
    int storedWidth = turned ? height : width;
    int storedHeight = turned ? width : height;
    using SKBitmap scaled = bitmap.Resize(new SKImageInfo(storedWidth, storedHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))!;
    using SKBitmap upright = Artwork.Upright(scaled, origin);
    using SKData data = upright.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
    return data.ToArray();
  }
}

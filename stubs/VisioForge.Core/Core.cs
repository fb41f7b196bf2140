// A stand-in for the VisioForge SDK: its start-up, device enumeration, media info reader and engine
// types, only the members the project calls. No camera or microphone is found and no file is read here.

using SkiaSharp;
using VisioForge.Core.Types;
using VisioForge.Core.Types.MediaInfo;
using VisioForge.Core.Types.X.Sources;

namespace VisioForge.Core
{
    public static class VisioForgeX
    {
        /// <summary>Whether the SDK may send its own reports; the stand-in sends none either way.</summary>
        public static bool Debug_Telemetry { get; set; }

        /// <summary>Starts the SDK: there is nothing to start here.</summary>
        public static Task InitSDKAsync() => Task.CompletedTask;
    }

    public class DeviceEnumerator
    {
        public static DeviceEnumerator Shared { get; } = new();

        /// <summary>The microphones found: none here.</summary>
        public Task<AudioCaptureDeviceInfo[]> AudioSourcesAsync() => Task.FromResult(Array.Empty<AudioCaptureDeviceInfo>());
    }
}

namespace VisioForge.Core.GStreamer
{
    /// <summary>The GStreamer context a pipeline logs to.</summary>
    public class ContextX : BaseContext
    {
    }
}

namespace VisioForge.Core.PhotoCapture
{
    public enum FlashMode
    {
        Disabled,
    }
}

namespace VisioForge.Core.MediaInfoReaderX
{
    /// <summary>Reads what a media file holds; nothing can be read here.</summary>
    public class MediaInfoReaderX
    {
        public MediaFileInfo Info { get; } = new();

        /// <summary>Reads the file into <see cref="Info"/>: false, as there is no reader here.</summary>
        public Task<bool> OpenAsync(string filename) => Task.FromResult(false);

        /// <summary>The frame at that position; null, as nothing decodes here.</summary>
        public static SKBitmap? GetFileSnapshotSKBitmap(string filename, TimeSpan position, CancellationToken cancellationToken = default) => null;
    }
}

namespace VisioForge.Core.MediaPlayer
{
    public class MediaPlayerCore
    {
#pragma warning disable CS0067 // never raised: no player plays here
        public event EventHandler<EventArgs>? OnStart;
#pragma warning restore CS0067
    }
}

namespace VisioForge.Core.MediaPlayerX
{
    public class MediaPlayerCoreX
    {
#pragma warning disable CS0067 // never raised: no player plays here
        public event EventHandler<EventArgs>? OnStart;
#pragma warning restore CS0067
    }
}

namespace VisioForge.Core.VideoCapture
{
    public class VideoCaptureCore
    {
        /// <summary>Whether the capture source is connected: no source is, here.</summary>
        public bool IsSourceConnected() => false;
    }
}

namespace VisioForge.Core.VideoEdit
{
    /// <summary>The SDK's video editor; nothing calls it, it is here for the namespace the MobileApp LibraryPage imports.</summary>
    public class VideoEditCore
    {
    }
}

namespace VisioForge.Core.VideoThumbnailer
{
    /// <summary>The SDK's thumbnailer; nothing calls it, it is here for the namespace the MobileApp LibraryPage imports.</summary>
    public class VideoThumbnailerCore
    {
    }
}

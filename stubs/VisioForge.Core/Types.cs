// A stand-in for the VisioForge SDK: the types its video views, skins and pipelines share, only the
// members the project calls. Nothing here renders, captures or decodes.

using System.Diagnostics;
using System.Runtime.InteropServices;
using VisioForge.Core.Types.Events;

namespace VisioForge.Core.Types
{
    /// <summary>Where the SDK's parts log to; this one writes to Trace.</summary>
    public class BaseContext
    {
        public virtual void Error(string tag, string method, string message, Exception? exception = null)
        {
            Trace.TraceError($"[{tag}][{method}] {message} {exception}");
        }

        public virtual void Warning(string tag, string method, string message)
        {
            Trace.TraceWarning($"[{tag}][{method}] {message}");
        }
    }

    /// <summary>A view a video renderer draws into.</summary>
    public interface IVideoView
    {
    }

    /// <summary>A view that takes the frames it draws pushed to it.</summary>
    public interface IVideoViewPushFrame
    {
        void PushFrame(VideoFrame frame);
    }

    /// <summary>A status text drawn over a video view.</summary>
    public interface IStatusOverlay
    {
    }

    /// <summary>A playback or capture engine a video view attaches to.</summary>
    public interface IMPVCVECore
    {
        event EventHandler<VideoFrameBufferEventArgs> OnVideoFrameBufferWPF;

        event EventHandler<ErrorsEventArgs> OnError;

        event EventHandler<EventArgs> OnStop;

        VideoRendererSettings Video_Renderer { get; }

        PlaybackState State();

        void CallVideoRendererUpdate(int width, int height, bool force);
    }

    /// <summary>A player that skin controls drive.</summary>
    public interface IMediaPlayerControls
    {
        PlaybackState State { get; }

        Task<bool> OpenAsync(string filename);

        Task<bool> PlayAsync(bool onlyPreload);

        Task<bool> PauseAsync();

        Task<bool> ResumeAsync();

        Task<bool> StopAsync();

        Task<TimeSpan> DurationAsync();

        TimeSpan Duration();

        Task<TimeSpan> Position_GetAsync();

        Task Position_SetAsync(TimeSpan position, bool seekToKeyframe);

        void Volume_Set(double volume);

        Task SetSpeedAsync(double speed);

        bool PrevFrame();

        bool NextFrame();
    }

    public class VideoRendererSettings
    {
        public VideoRendererMode VideoRenderer { get; set; }

        public int RotationAngle { get; set; }
    }

    public enum VideoRendererMode
    {
        None,
        CustomFrameBuffer,
    }

    public enum VideoViewUIEngine
    {
        WinUI,
        SkiaSharpFrame,
    }

    public enum PlaybackState
    {
        Stop,
        Play,
        Pause,
    }

    public enum DebugLevel
    {
        Error,
        Fatal,
    }

    public enum RotateMode
    {
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel,
    }

    public enum MessageBoxDialogButtons
    {
    }

    public enum MouseButton
    {
        Left,
        Right,
        Middle,
    }

    public readonly record struct Size(int Width, int Height)
    {
        public static Size Empty => default;
    }

    /// <summary>Frames per second.</summary>
    public readonly record struct VideoFrameRate(double Value);

    public enum RAWVideoColorSpace
    {
        RGB24,
        BGR24,
        RGBA,
        BGRA,
    }

    public record RAWBaseVideoInfo
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public int Stride { get; set; }

        public RAWVideoColorSpace Colorspace { get; set; }
    }

    /// <summary>A raw video frame in unmanaged memory.</summary>
    public class VideoFrame
    {
        public RAWBaseVideoInfo Info { get; set; } = new();

        public IntPtr Data { get; set; }

        public int DataSize { get; set; }

        public TimeSpan Timestamp { get; set; }

        public TimeSpan Duration { get; set; }

        public static VideoFrame CreateAndAlloc(int width, int height, int stride, RAWVideoColorSpace colorspace)
        {
            var frame = new VideoFrame { Info = new RAWBaseVideoInfo { Width = width, Height = height, Stride = stride, Colorspace = colorspace } };
            frame.Alloc();
            return frame;
        }

        public bool IsEmpty() => Data == IntPtr.Zero || DataSize == 0;

        /// <summary>Allocates stride × height bytes, freeing any data held before.</summary>
        public void Alloc()
        {
            Free();
            DataSize = Info.Stride * Info.Height;
            Data = Marshal.AllocHGlobal(DataSize);
        }

        public void Free()
        {
            if (Data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Data);
            }

            Data = IntPtr.Zero;
            DataSize = 0;
        }

        /// <summary>A copy that owns its own data.</summary>
        public VideoFrame Clone()
        {
            var copy = new VideoFrame { Info = Info with { }, Timestamp = Timestamp, Duration = Duration, DataSize = DataSize };
            copy.Data = Marshal.AllocHGlobal(DataSize);
            var bytes = new byte[DataSize];
            Marshal.Copy(Data, bytes, 0, DataSize);
            Marshal.Copy(bytes, 0, copy.Data, DataSize);
            return copy;
        }
    }
}

namespace VisioForge.Core.Types.Events
{
    public class ErrorsEventArgs : EventArgs
    {
        public ErrorsEventArgs(DebugLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public DebugLevel Level { get; }

        public string Message { get; }
    }

    public class VideoFrameBufferEventArgs : EventArgs
    {
        public VideoFrameBufferEventArgs(VideoFrame frame)
        {
            Frame = frame;
        }

        public VideoFrame Frame { get; }
    }
}

namespace VisioForge.Core.Types.X
{
    public enum VideoFormatX
    {
        BGRA,
        RGBA,
    }

    /// <summary>A raw video frame as the pipeline hands it over.</summary>
    public class VideoFrameX
    {
        public VideoFormatX Format { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Stride { get; set; }

        public IntPtr Data { get; set; }

        public int DataSize { get; set; }

        public TimeSpan Timestamp { get; set; }

        /// <summary>The same data as a <see cref="VideoFrame"/>; the data is shared, not copied.</summary>
        public VideoFrame ToVideoFrame() => new()
        {
            Info = new RAWBaseVideoInfo
            {
                Width = Width,
                Height = Height,
                Stride = Stride,
                Colorspace = Format == VideoFormatX.RGBA ? RAWVideoColorSpace.RGBA : RAWVideoColorSpace.BGRA,
            },
            Data = Data,
            DataSize = DataSize,
            Timestamp = Timestamp,
        };
    }

    public class VideoRendererSettingsX
    {
        /// <summary>Keeps the video's aspect ratio inside the view.</summary>
        public bool Letterbox { get; set; }

        /// <summary>Keeps the last frame on screen once the video stops.</summary>
        public bool KeepLastFrame { get; set; }

        public static VideoRendererSettingsX CreateDefault() => new() { Letterbox = true };
    }
}

namespace VisioForge.Core.Types.X.Events
{
    public class MouseMoveEventArgs : EventArgs
    {
        public int X { get; set; }

        public int Y { get; set; }
    }

    public class MouseButtonEventArgs : MouseMoveEventArgs
    {
        public MouseButton Button { get; set; }
    }
}

namespace VisioForge.Core.Types.MediaInfo
{
    /// <summary>What a media file holds.</summary>
    public class MediaFileInfo
    {
        public List<VideoStreamInfo> VideoStreams { get; } = [];

        public List<AudioStreamInfo> AudioStreams { get; } = [];
    }

    public class VideoStreamInfo
    {
        public TimeSpan Duration { get; set; }

        public VideoFrameRate FrameRate { get; set; }
    }

    public class AudioStreamInfo
    {
        public TimeSpan Duration { get; set; }

        public List<MediaInfoTag> Tags { get; } = [];
    }

    public record MediaInfoTag(string Name, string Value);
}

namespace VisioForge.Core.Helpers
{
    public static class ImageHelper
    {
        public static int GetStrideRGB32(int width) => width * 4;

        /// <summary>Rows of three bytes a pixel, padded to whole DWORDs.</summary>
        public static int GetStrideRGB24(int width) => (width * 3 + 3) / 4 * 4;
    }

    public static class ColorspaceConverter
    {
        /// <summary>Top-down RGB24 into RGBA with the given alpha.</summary>
        public static bool TryRGB24ToRGBA(IntPtr source, IntPtr destination, int width, int height, int sourceStride, int destinationStride, byte alpha) =>
            TryAddAlpha(source, destination, width, height, sourceStride, destinationStride, alpha, false);

        /// <summary>Bottom-up BGR24 into top-down BGRA with the given alpha.</summary>
        public static bool TryBGR24ToBGRA(IntPtr source, IntPtr destination, int width, int height, int sourceStride, int destinationStride, byte alpha) =>
            TryAddAlpha(source, destination, width, height, sourceStride, destinationStride, alpha, true);

        private static bool TryAddAlpha(IntPtr source, IntPtr destination, int width, int height, int sourceStride, int destinationStride, byte alpha, bool flip)
        {
            if (source == IntPtr.Zero || destination == IntPtr.Zero || width <= 0 || height <= 0
                || sourceStride < width * 3 || destinationStride < width * 4)
            {
                return false;
            }

            var from = new byte[width * 3];
            var to = new byte[width * 4];
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(source + (flip ? height - 1 - y : y) * sourceStride, from, 0, from.Length);
                for (var x = 0; x < width; x++)
                {
                    to[x * 4] = from[x * 3];
                    to[x * 4 + 1] = from[x * 3 + 1];
                    to[x * 4 + 2] = from[x * 3 + 2];
                    to[x * 4 + 3] = alpha;
                }

                Marshal.Copy(to, 0, destination + y * destinationStride, to.Length);
            }

            return true;
        }
    }
}

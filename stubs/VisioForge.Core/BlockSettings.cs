// A stand-in for the VisioForge SDK: the settings its media blocks take, only the members the project
// calls. No capture device is ever found here, so no device info is made.

using VisioForge.Core.MediaBlocks;
using VisioForge.Core.Types;

namespace VisioForge.Core.Types.X.Sources
{
    /// <summary>A camera and the formats it offers.</summary>
    public class VideoCaptureDeviceInfo
    {
        public List<VideoCaptureDeviceFormatItem> VideoFormats { get; } = [];

        /// <summary>The format of that size, with its frame rate; null when the camera has none.</summary>
        public VideoCaptureDeviceFormatItem? GetVideoFormatAndFrameRate(int width, int height, ref VideoFrameRate frameRate) =>
            Pick(VideoFormats.FirstOrDefault(format => format.Width == width && format.Height == height), ref frameRate);

        /// <summary>A 720p or 1080p format if the camera has one, else its first; null when it has none.</summary>
        public VideoCaptureDeviceFormatItem? GetHDOrAnyVideoFormatAndFrameRate(ref VideoFrameRate frameRate) =>
            GetVideoFormatAndFrameRate(1280, 720, ref frameRate)
            ?? GetVideoFormatAndFrameRate(1920, 1080, ref frameRate)
            ?? Pick(VideoFormats.FirstOrDefault(), ref frameRate);

        private static VideoCaptureDeviceFormatItem? Pick(VideoCaptureDeviceFormatItem? format, ref VideoFrameRate frameRate)
        {
            if (format != null)
            {
                frameRate = format.FrameRate;
            }

            return format;
        }
    }

    /// <summary>A size a camera offers, at its highest frame rate.</summary>
    public class VideoCaptureDeviceFormatItem
    {
        public int Width { get; init; }

        public int Height { get; init; }

        public VideoFrameRate FrameRate { get; init; }

        public VideoCaptureDeviceFormat ToFormat() => new() { FrameRate = FrameRate };
    }

    public class VideoCaptureDeviceFormat
    {
        public VideoFrameRate FrameRate { get; set; }
    }

    public class VideoCaptureDeviceSourceSettings
    {
        public VideoCaptureDeviceSourceSettings(VideoCaptureDeviceInfo device)
        {
        }

        public required VideoCaptureDeviceFormat Format { get; set; }

        public bool EnablePhotoCapture { get; set; }
    }

    /// <summary>A microphone and the formats it offers.</summary>
    public class AudioCaptureDeviceInfo
    {
        public List<AudioCaptureDeviceFormat> Formats { get; } = [];

        public AudioCaptureDeviceFormat? GetDefaultFormat() => Formats.FirstOrDefault();

        public AudioCaptureDeviceSourceSettings CreateSourceSettings(AudioCaptureDeviceFormat? format) => new(this, format);
    }

    /// <summary>A sample format a microphone offers.</summary>
    public class AudioCaptureDeviceFormat
    {
    }

    public class AudioCaptureDeviceSourceSettings
    {
        public AudioCaptureDeviceSourceSettings(AudioCaptureDeviceInfo device, AudioCaptureDeviceFormat? format)
        {
        }
    }
}

namespace VisioForge.Core.Types.X.Special
{
    public enum TeeQueueLeaky
    {
        Downstream,
    }

    public class TeeQueueSettings
    {
        public uint MaxSizeBuffers { get; set; }

        public TeeQueueLeaky Leaky { get; set; }
    }

    /// <summary>A GStreamer element by name, with the pads the block offers.</summary>
    public class CustomMediaBlockSettings
    {
        public CustomMediaBlockSettings(string elementName)
        {
        }

        public List<CustomMediaBlockPad> Pads { get; } = [];
    }

    public class CustomMediaBlockPad
    {
        public CustomMediaBlockPad(MediaBlockPadDirection direction, MediaBlockPadMediaType mediaType)
        {
            Direction = direction;
            MediaType = mediaType;
        }

        public MediaBlockPadDirection Direction { get; }

        public MediaBlockPadMediaType MediaType { get; }
    }
}

namespace VisioForge.Core.Types.X.AudioEncoders
{
    public interface IAACEncoderSettings
    {
    }
}

namespace VisioForge.Core.Types.X.VideoEncoders
{
    public class H264EncoderSettings
    {
        /// <summary>In Kbit/s.</summary>
        public int Bitrate { get; set; }
    }

    public class HEVCEncoderSettings
    {
        /// <summary>In Kbit/s.</summary>
        public int Bitrate { get; set; }
    }
}

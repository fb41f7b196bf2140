// A stand-in for the VisioForge Media Blocks SDK: the pipeline and the blocks the project builds,
// only the members the project calls. Nothing here captures, decodes, encodes or renders: asked to
// start, a pipeline reports an error and stays stopped.

using SkiaSharp;
using VisioForge.Core.GStreamer;
using VisioForge.Core.PhotoCapture;
using VisioForge.Core.Types;
using VisioForge.Core.Types.Events;
using VisioForge.Core.Types.MediaInfo;
using VisioForge.Core.Types.X;
using VisioForge.Core.Types.X.AudioEncoders;
using VisioForge.Core.Types.X.Sources;
using VisioForge.Core.Types.X.Special;
using VisioForge.Core.Types.X.VideoEncoders;

namespace VisioForge.Core.MediaBlocks
{
    /// <summary>
    /// Each block builds one pad per media type passed to its base constructor, and each pad wraps
    /// a new Gst.Pad that belongs to no element. Settings, devices and streams passed to block
    /// constructors are dropped, so nothing is read, written or encoded. StartAsync raises OnError
    /// and answers false. The other playback calls return fixed values (zero times, false for
    /// pause, resume and rate), so a caller always sees a pipeline that never runs.
    /// </summary>
    public enum MediaBlockPadMediaType
    {
        Any,
        Video,
        Audio,
    }

    public enum MediaBlockPadDirection
    {
        In,
        Out,
    }

    /// <summary>An input or output of a block, over a GStreamer pad.</summary>
    public class MediaBlockPad
    {
        private readonly Gst.Pad _pad;

        public MediaBlockPad(MediaBlockPadMediaType mediaType)
        {
            MediaType = mediaType;
            _pad = new Gst.Pad();
        }

        public MediaBlockPadMediaType MediaType { get; }

        public Gst.Pad GetInternalPad() => _pad;
    }

    /// <summary>A block of a pipeline with its input and output pads.</summary>
    public abstract class MediaBlock
    {
        protected MediaBlock(MediaBlockPadMediaType[] inputs, MediaBlockPadMediaType[] outputs)
        {
            Inputs = Array.ConvertAll(inputs, type => new MediaBlockPad(type));
            Outputs = Array.ConvertAll(outputs, type => new MediaBlockPad(type));
        }

        public MediaBlockPad[] Inputs { get; }

        public MediaBlockPad[] Outputs { get; }

        public MediaBlockPad Input => Inputs[0];

        public MediaBlockPad Output => Outputs[0];
    }

    public class MediaBlocksPipeline : IAsyncDisposable
    {
        public MediaBlocksPipeline(string? name = null, ContextX? context = null)
        {
        }

        public event EventHandler<ErrorsEventArgs>? OnError;

#pragma warning disable CS0067 // never raised: nothing plays here, so nothing stops
        public event EventHandler<EventArgs>? OnStop;
#pragma warning restore CS0067

        /// <summary>Links an output pad to an input pad; nothing flows through the link here.</summary>
        public bool Connect(MediaBlockPad output, MediaBlockPad input) => true;

        /// <summary>No certificate is accepted: the stand-in holds no way to verify the maker's.</summary>
        public Task<bool> SetLicenseCertificateAsync(byte[] certificate) => Task.FromResult(false);

        /// <summary>Reports an error, as there is no media engine here, and answers false.</summary>
        public Task<bool> StartAsync(bool onlyPreload = false)
        {
            OnError?.Invoke(this, new ErrorsEventArgs(DebugLevel.Error,
                "Nothing can play: this build carries a stand-in for the VisioForge SDK, which has no media engine."));
            return Task.FromResult(false);
        }

        public Task<bool> StopAsync(bool force = false) => Task.FromResult(true);

        public Task<bool> PauseAsync() => Task.FromResult(false);

        public Task<bool> ResumeAsync() => Task.FromResult(false);

        public Task<bool> Rate_SetAsync(double rate) => Task.FromResult(false);

        public Task<TimeSpan> DurationAsync() => Task.FromResult(TimeSpan.Zero);

        public Task<TimeSpan> Position_GetAsync() => Task.FromResult(TimeSpan.Zero);

        public Task Position_SetAsync(TimeSpan position, bool seekToKeyframe = false) => Task.CompletedTask;

        public bool NextFrame() => false;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

namespace VisioForge.Core.MediaBlocks.Sources
{
    public class SystemVideoSourceBlock : MediaBlock
    {
        public SystemVideoSourceBlock(VideoCaptureDeviceSourceSettings settings)
            : base([], [MediaBlockPadMediaType.Video])
        {
        }

        /// <summary>The cameras found: none here.</summary>
        public static Task<VideoCaptureDeviceInfo[]> GetDevicesAsync() => Task.FromResult(Array.Empty<VideoCaptureDeviceInfo>());

        /// <summary>A still photo; null, as no camera runs here.</summary>
        public Task<byte[]?> TakePhotoAsync(FlashMode flashMode) => Task.FromResult<byte[]?>(null);
    }

    public class SystemAudioSourceBlock : MediaBlock
    {
        public SystemAudioSourceBlock(AudioCaptureDeviceSourceSettings settings)
            : base([], [MediaBlockPadMediaType.Audio])
        {
        }
    }

    public class StreamSourceBlock : MediaBlock
    {
        /// <summary>
        /// The stream is ignored and never read, whereas the SDK's stream source reads its media
        /// from this stream.
        /// </summary>
        public StreamSourceBlock(Stream stream)
            : base([], [MediaBlockPadMediaType.Any])
        {
        }
    }
}

namespace VisioForge.Core.MediaBlocks.Sinks
{
    public class StreamSinkBlock : MediaBlock
    {
        /// <summary>
        /// The stream is ignored and nothing is written to it, whereas the SDK's stream sink writes
        /// the pipeline's output into this stream.
        /// </summary>
        public StreamSinkBlock(Stream stream)
            : base([MediaBlockPadMediaType.Any], [])
        {
        }
    }
}

namespace VisioForge.Core.MediaBlocks.Special
{
    public class TeeBlock : MediaBlock
    {
        public TeeBlock(int outputs, MediaBlockPadMediaType mediaType, string? name = null)
            : base([mediaType], Enumerable.Repeat(mediaType, outputs).ToArray())
        {
        }
    }

    public class QueueBlock : MediaBlock
    {
        public QueueBlock(TeeQueueSettings settings)
            : base([MediaBlockPadMediaType.Any], [MediaBlockPadMediaType.Any])
        {
        }
    }

    /// <summary>A block over one GStreamer element, with the pads its settings list.</summary>
    public class CustomMediaBlock : MediaBlock
    {
        public CustomMediaBlock(CustomMediaBlockSettings settings)
            : base(PadTypes(settings, MediaBlockPadDirection.In), PadTypes(settings, MediaBlockPadDirection.Out))
        {
        }

#pragma warning disable CS0067 // never raised: the element is made when a pipeline plays, which none does here
        public event EventHandler<Gst.Element>? OnElementAdded;
#pragma warning restore CS0067

        private static MediaBlockPadMediaType[] PadTypes(CustomMediaBlockSettings settings, MediaBlockPadDirection direction) =>
            settings.Pads.Where(pad => pad.Direction == direction).Select(pad => pad.MediaType).ToArray();
    }

    /// <summary>Decodes a stream, with an output for each kind asked for.</summary>
    public class DecodeBinBlock : MediaBlock
    {
        public DecodeBinBlock(bool renderVideo, bool renderAudio, bool renderSubtitle)
            : base([MediaBlockPadMediaType.Any], Kinds(renderVideo, renderAudio))
        {
        }

        public MediaBlockPad? VideoOutput => Outputs.FirstOrDefault(pad => pad.MediaType == MediaBlockPadMediaType.Video);

        public MediaBlockPad? AudioOutput => Outputs.FirstOrDefault(pad => pad.MediaType == MediaBlockPadMediaType.Audio);

        private static MediaBlockPadMediaType[] Kinds(bool video, bool audio)
        {
            var kinds = new List<MediaBlockPadMediaType>();
            if (video)
            {
                kinds.Add(MediaBlockPadMediaType.Video);
            }

            if (audio)
            {
                kinds.Add(MediaBlockPadMediaType.Audio);
            }

            return [.. kinds];
        }
    }
}

namespace VisioForge.Core.MediaBlocks.VideoProcessing
{
    public class VideoSampleGrabberBlock : MediaBlock
    {
        public VideoSampleGrabberBlock(VideoFormatX format, bool sync, bool frameEvents)
            : base([MediaBlockPadMediaType.Video], [MediaBlockPadMediaType.Video])
        {
        }

        public bool SaveLastFrame { get; set; }

        /// <summary>The last frame that passed; null, as none does here.</summary>
        public SKBitmap? GetLastFrameAsSKBitmap() => null;
    }
}

namespace VisioForge.Core.MediaBlocks.VideoRendering
{
    public class VideoRendererBlock : MediaBlock
    {
        public VideoRendererBlock(MediaBlocksPipeline pipeline, IVideoView? videoView)
            : base([MediaBlockPadMediaType.Video], [])
        {
        }

        public bool IsSync { get; set; }

        /// <summary>The frame on screen; null, as nothing is rendered here.</summary>
        public Task<SKBitmap?> Snapshot_GetAsync() => Task.FromResult<SKBitmap?>(null);

        /// <summary>The stream being rendered; null, as none is.</summary>
        public VideoStreamInfo? GetVideoStreamInfo() => null;
    }
}

namespace VisioForge.Core.MediaBlocks.AudioRendering
{
    public class AudioRendererBlock : MediaBlock
    {
        public AudioRendererBlock()
            : base([MediaBlockPadMediaType.Audio], [])
        {
        }

        public double Volume { get; set; } = 1;

        public bool Mute { get; set; }
    }
}

namespace VisioForge.Core.MediaBlocks.AudioProcessing
{
    public class ScaleTempoBlock : MediaBlock
    {
        public ScaleTempoBlock()
            : base([MediaBlockPadMediaType.Audio], [MediaBlockPadMediaType.Audio])
        {
        }

        /// <summary>Whether the GStreamer element is installed: no GStreamer here.</summary>
        public static bool IsAvailable() => false;
    }

    public class AudioConverterBlock : MediaBlock
    {
        public AudioConverterBlock()
            : base([MediaBlockPadMediaType.Audio], [MediaBlockPadMediaType.Audio])
        {
        }
    }
}

namespace VisioForge.Core.MediaBlocks.AudioVisualizers
{
    public class SpectrascopeBlock : MediaBlock
    {
        public SpectrascopeBlock()
            : base([MediaBlockPadMediaType.Audio], [MediaBlockPadMediaType.Video])
        {
        }

        /// <summary>Whether the GStreamer element is installed: no GStreamer here.</summary>
        public static bool IsAvailable() => false;
    }
}

namespace VisioForge.Core.MediaBlocks.AudioEncoders
{
    public class AACEncoderBlock : MediaBlock
    {
        public AACEncoderBlock(IAACEncoderSettings? settings = null)
            : base([MediaBlockPadMediaType.Audio], [MediaBlockPadMediaType.Audio])
        {
        }
    }
}

namespace VisioForge.Core.MediaBlocks.VideoEncoders
{
    public class H264EncoderBlock : MediaBlock
    {
        public H264EncoderBlock(H264EncoderSettings settings)
            : base([MediaBlockPadMediaType.Video], [MediaBlockPadMediaType.Video])
        {
        }

        public static H264EncoderSettings GetDefaultSettings() => new();
    }

    public class HEVCEncoderBlock : MediaBlock
    {
        public HEVCEncoderBlock(HEVCEncoderSettings settings)
            : base([MediaBlockPadMediaType.Video], [MediaBlockPadMediaType.Video])
        {
        }

        public static HEVCEncoderSettings GetDefaultSettings() => new();
    }
}

using Microsoft.Maui.Handlers;
using Microsoft.Graphics.Canvas.UI.Xaml;
using VisioForge.Core.Types;

namespace VisioForge.Core.UI.MAUI;

public class VideoViewXHandler : ViewHandler<VideoViewX, CanvasControl>
{
    /// <summary>
    /// Built only from the base view mappings; no extra properties are mapped for this view.
    /// </summary>
    private static readonly PropertyMapper<VideoViewX, VideoViewXHandler> PropertyMapper = new PropertyMapper<VideoViewX, VideoViewXHandler>(ViewHandler.ViewMapper);

    private IVideoView _videoView;

    /// <summary>
    /// Null until CreatePlatformView has run.
    /// </summary>
    public IVideoView VideoView => _videoView;

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoViewXHandler"/> class.
    /// </summary>
    public VideoViewXHandler() : base(PropertyMapper)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoViewXHandler"/> class.
    /// </summary>
    /// <param name="mapper">The property mapper.</param>
    /// <param name="commandMapper">The command mapper.</param>
    public VideoViewXHandler(IPropertyMapper mapper, CommandMapper commandMapper = null) : base(mapper, commandMapper)
    {
    }

    /// <inheritdoc/>
    protected override CanvasControl CreatePlatformView()
    {
        var canvasControl = new CanvasControl();
        // The WinUI video view wraps the same canvas that is returned as the platform view, so
        // frames render into the control that MAUI hosts.
        _videoView = new VisioForge.Core.UI.WinUI.VideoView(canvasControl);
        return canvasControl;
    }
}

using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using VisioForge.Core.Helpers;
using VisioForge.Core.Types;
using VisioForge.Core.Types.Events;
using VisioForge.Core.Types.X;
using VisioForge.Core.Types.X.Events;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.UI;
using Windows.UI.Popups;
using Color = Windows.UI.Color;
using Size = VisioForge.Core.Types.Size;

namespace VisioForge.Core.UI.WinUI;

/// <summary>
/// Provides a WinUI video view control for rendering video frames.
/// </summary>
/// <remarks>
/// The WinUI renderer is frame-push based: VisioForge.Core pushes raw frames via <see cref="PushFrame(VideoFrame)"/>,
/// the view queues them and invalidates the underlying <see cref="Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl"/>,
/// and <see cref="Canvas_Draw"/> renders the most recent frame.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041.0")]
public class VideoView : IDisposable, INotifyPropertyChanged, IVideoView, IVideoViewPushFrame
{
    private const string TAG = "WinUIVideoView";
    private readonly CanvasControl _canvas;
    private IMPVCVECore _parent;
    private IStatusOverlay _statusOverlay;
    private int _videoWidth;
    private int _videoHeight;

    // last frame (pixel data, BGRA or RGBA format) used for Canvas_Draw
    private byte[] _tempFrame;
    /// <summary>
    /// Width, height and format describe _tempFrame and are set together with each copy into it.
    /// </summary>
    private int _tempFrameWidth;
    private int _tempFrameHeight;
    private DirectXPixelFormat _tempFrameFormat;
    /// <summary>
    /// Volatile because it is set from engine callbacks and Stop on other threads and read on the
    /// UI thread in Canvas_Draw.
    /// </summary>
    private volatile bool _frameStopped;
    /// <summary>
    /// True only between an InvokeStop with KeepLastFrame and the next InvokeStart or ClearUI,
    /// which use it to drop the held frame.
    /// </summary>
    private bool _frameKept;

    /// <summary>
    /// Gets or sets the WinUI base context for logging.
    /// </summary>
    public BaseContext Context { get; set; }

    /// <summary>
    /// Gets or sets the status overlay displayed on top of the video.
    /// </summary>
    [Category("Main")]
    public IStatusOverlay StatusOverlay
    {
        get => _statusOverlay;
        set
        {
            _statusOverlay = value;
            OnPropertyChanged(nameof(StatusOverlay));
        }
    }

    /// <summary>
    /// Gets or sets the renderer settings (Letterbox, KeepLastFrame).
    /// </summary>
    public VideoRendererSettingsX RendererSettings { get; set; } = VideoRendererSettingsX.CreateDefault();

    /// <summary>
    /// Filled by PushFrame and Enqueue on the engine's threads and drained by Canvas_Draw. Every
    /// frame in it owns unmanaged memory and is freed exactly once, by whoever dequeues it.
    /// </summary>
    private readonly ConcurrentQueue<VideoFrame> _queue = new();

    // current canvas size; refreshed from SizeChanged and from GetSize, which may run off the UI thread
    private Size _size = Size.Empty;

    private readonly UIThreadCalls _calls = new UIThreadCalls(TAG);

    /// <summary>
    /// Initializes a new instance of the <see cref="VideoView"/> class.
    /// </summary>
    /// <param name="canvas">The WinUI canvas control to render into.</param>
    public VideoView(CanvasControl canvas)
    {
        this._canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));

        // These are removed again in RemoveCanvasEvents, which must run on the canvas thread.
        this._canvas.Draw += Canvas_Draw;
        this._canvas.SizeChanged += Canvas_SizeChanged;

        // When constructed off the UI thread this does not measure, and _size stays Empty until
        // the first SizeChanged.
        GetSize();
    }

    /// <summary>
    /// Fits the frame inside the canvas, centred. A 1280x720 canvas with a 4:3 frame (1.333) gives
    /// 960x720 at x 160, y 0. An 800x800 canvas with 16:9 gives 800x450 at y 175.
    /// </summary>
    private Windows.Foundation.Rect CalculateDestinationRectangle(
        Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender,
        double aspectRatio)
    {
        var canvasWidth = sender.ActualWidth;
        var canvasHeight = sender.ActualHeight;

        // Only an explicit false stretches the frame; null settings still letterbox.
        if (this.RendererSettings?.Letterbox == false)
        {
            return new Windows.Foundation.Rect(0, 0, canvasWidth, canvasHeight);
        }

        double destWidth;
        double destHeight;

        // The canvas width decides when the frame, scaled to that width, still fits the height;
        // otherwise the height decides.
        if (canvasWidth / aspectRatio <= canvasHeight)
        {
            destWidth = canvasWidth;
            destHeight = canvasWidth / aspectRatio;
        }
        else
        {
            destWidth = canvasHeight * aspectRatio;
            destHeight = canvasHeight;
        }

        var x = (canvasWidth - destWidth) / 2;
        var y = (canvasHeight - destHeight) / 2;

        return new Windows.Foundation.Rect(x, y, destWidth, destHeight);
    }

    private void Canvas_Draw(Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender, Microsoft.Graphics.Canvas.UI.Xaml.CanvasDrawEventArgs args)
    {
        // While stopped, the queue is not read. Only the held frame is redrawn, and only when
        // KeepLastFrame is set.
        if (_frameStopped)
        {
            // A positive width means a frame was copied in at least once, so the width, height and
            // format match the buffer.
            if ((this.RendererSettings?.KeepLastFrame ?? false) && this._tempFrame != null && this._tempFrameWidth > 0)
            {
                DrawTempFrame(sender, args);
            }
            else
            {
                args.DrawingSession.Clear(this.BackgroundColor);
            }

            return;
        }

        // One frame is taken per Draw. Each push invalidates again, so the rest are drawn by later
        // passes or trimmed by AcceptFrame.
        if (this._queue.TryDequeue(out var frame))
        {
            if (frame.IsEmpty())
            {
                args.DrawingSession.Clear(this.BackgroundColor);
                return;
            }

            // check buffer size or size changed
            if (this._tempFrame == null || this._tempFrame.Length != frame.DataSize)
            {
                // Reallocated only when the frame size changes, so a steady stream reuses one
                // buffer.
                _tempFrame = new byte[frame.DataSize];
            }

            // PushFrame only queues frames in BGRA or RGBA; the pixel format below assumes one of those
            var pixelFormat = frame.Info.Colorspace switch
            {
                RAWVideoColorSpace.BGRA => DirectXPixelFormat.B8G8R8A8UIntNormalized,
                RAWVideoColorSpace.RGBA => DirectXPixelFormat.R8G8B8A8UIntNormalized,
                _ => DirectXPixelFormat.Unknown
            };

            // A frame in any other format is freed and the canvas is cleared. The warning repeats
            // on every such frame.
            if (pixelFormat == DirectXPixelFormat.Unknown)
            {
                this.Context?.Warning(TAG, "Canvas_Draw", "WinUI renderer: unsupported pixel format. Use BGRA or RGBA.");
                frame.Free();
                args.DrawingSession.Clear(this.BackgroundColor);
                return;
            }

            // The pixels are copied into managed memory so the frame can be freed now, while the
            // copy can still be redrawn after Stop when KeepLastFrame is set.
            Marshal.Copy(frame.Data, _tempFrame, 0, frame.DataSize);
            this._tempFrameWidth = frame.Info.Width;
            this._tempFrameHeight = frame.Info.Height;
            this._tempFrameFormat = pixelFormat;

            DrawTempFrame(sender, args);

            frame.Free();
        }
        else
        {
            args.DrawingSession.Clear(this.BackgroundColor);
        }
    }

    private void DrawTempFrame(Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender, Microsoft.Graphics.Canvas.UI.Xaml.CanvasDrawEventArgs args)
    {
        // The bitmap is created from the managed copy on every draw and disposed when this method
        // returns.
        using var img = Microsoft.Graphics.Canvas.CanvasBitmap.CreateFromBytes(
            sender,
            _tempFrame,
            _tempFrameWidth,
            _tempFrameHeight,
            _tempFrameFormat);

        // Clearing first paints the letterbox bars in the background colour.
        args.DrawingSession.Clear(BackgroundColor);

        // For example, 1920x1080 gives 1.777.
        var aspectRatio = (double)this._tempFrameWidth / this._tempFrameHeight;
        var destRect = CalculateDestinationRectangle(sender, aspectRatio);

        // draw image
        args.DrawingSession.DrawImage(img, destRect);
    }

    /// <summary>
    /// Runs on the engine's thread for every frame. The flags are checked first so that no
    /// conversion work is done after Stop or Dispose.
    /// </summary>
    private void Core_OnVideoFrameBufferWPF(object sender, VideoFrameBufferEventArgs e)
    {
        if (_frameStopped || _disposed)
        {
            return;
        }

        // VisioForge.Core pushes frames as RAW video: 24-bit only in RGB24 (top-down, tightly packed)
        // and BGR24 (bottom-up); the WinUI
        // renderer only accepts BGRA/RGBA. 24-bit buffers are converted into an owned 32-bit
        // frame; every other frame takes the generic path and is validated in PushFrame.
        var frame = e.Frame;
        var isRGB24 = frame.Info.Colorspace == RAWVideoColorSpace.RGB24;

        // Frames that are not 24-bit are cloned and checked by PushFrame; only RGB24 and BGR24 are
        // converted here.
        if (!isRGB24 && frame.Info.Colorspace != RAWVideoColorSpace.BGR24)
        {
            this.PushFrame(frame);
            return;
        }

        var info = frame.Info;
        var packedName = isRGB24 ? "RGB24" : "BGR24";
        // Kept as long so that Stride times Height below cannot overflow int.
        var packedRow = info.Width * 3L;

        // validate before converting: the converter assumes the rows are complete
        if (info.Width <= 0 || info.Height <= 0 || info.Stride < packedRow
            || ((long)info.Stride * (info.Height - 1)) + packedRow > frame.DataSize)
        {
            // Only the first drop after InvokeStart is logged, because ReportDroppedFrame sets the
            // flag.
            if (!_droppedFrameReported)
            {
                ReportDroppedFrame($"stride {info.Stride} and size {frame.DataSize} do not hold {info.Width}x{info.Height} {packedName}");
            }

            return;
        }

        // converting per event only pays off while a frame can still be pushed; the live check in
        // AcceptFrame is repeated there because a concurrent Stop can land between the two
        if (!AcceptFrame(frame))
        {
            return;
        }

        // The view owns this frame from here on: it is freed below on failure, or by whoever
        // dequeues it.
        var frame32 = VideoFrame.CreateAndAlloc(
            info.Width,
            info.Height,
            ImageHelper.GetStrideRGB32(info.Width),
            isRGB24 ? RAWVideoColorSpace.RGBA : RAWVideoColorSpace.BGRA);
        // The timing is copied so the converted frame carries the source's timestamp and duration.
        frame32.Timestamp = frame.Timestamp;
        frame32.Duration = frame.Duration;

        // The byte order is kept (RGB to RGBA, BGR to BGRA) so Canvas_Draw picks the matching
        // DirectX format. An alpha of 255 makes the frame opaque.
        var converted = isRGB24
            ? ColorspaceConverter.TryRGB24ToRGBA(
                frame.Data, frame32.Data, info.Width, info.Height, info.Stride, frame32.Info.Stride, 255)
            : ColorspaceConverter.TryBGR24ToBGRA(
                frame.Data, frame32.Data, info.Width, info.Height, info.Stride, frame32.Info.Stride, 255);

        if (!converted)
        {
            frame32.Free();

            if (!_droppedFrameReported)
            {
                ReportDroppedFrame($"the {info.Width}x{info.Height} {packedName} conversion failed");
            }

            return;
        }

        // Enqueue is used instead of PushFrame because AcceptFrame has already run and frame32 is
        // already owned, so no clone is needed.
        this.Enqueue(frame32);
    }

    private void ReportDroppedFrame(string reason)
    {
        _droppedFrameReported = true;
        this.Context?.Warning(TAG, nameof(Core_OnVideoFrameBufferWPF), "Frame dropped: " + reason + ". Further drops are not logged.");
    }

    /// <summary>
    /// Finalizes an instance of the <see cref="VideoView"/> class.
    /// </summary>
    ~VideoView()
    {
        // When run from the finalizer, only the queue and the engine's events are handled; the
        // canvas is not touched.
        this.Dispose(false);
    }

    private volatile bool _disposed;
    private volatile bool _droppedFrameReported;

    /// <summary>
    /// Releases all resources used by the <see cref="VideoView"/> class.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        try
        {
            // Set before the drain so engine callbacks stop queuing. A frame that slips in anyway
            // is drained by Enqueue.
            this._disposed = true;
            DrainQueue();

            // A local copy, so a concurrent Detach clearing _parent cannot cause a null
            // dereference here.
            var parent = this._parent;
            if (parent != null)
            {
                parent.OnVideoFrameBufferWPF -= Core_OnVideoFrameBufferWPF;
                parent.OnError -= _core_OnError;
                parent.OnStop -= _core_OnStop;
            }

            if (disposing)
            {
                // must run on the dispatcher thread that owns the canvas; from a foreign thread the removal is enqueued
                var dispatcher = this._canvas.DispatcherQueue;
                // With no dispatcher there is no thread to marshal to, so the removal runs inline.
                if (dispatcher == null || dispatcher.HasThreadAccess)
                {
                    RemoveCanvasEvents();
                }
                else if (!dispatcher.TryEnqueue(RemoveCanvasEvents))
                {
                    // the canvas dispatcher is already shut down, so its events die with it; the view delegates keep the view alive
                    Trace.TraceWarning($"[{TAG}][Dispose] The view's UI thread is shut down; its canvas events stay.");
                }
            }
        }
        catch (Exception exception)
        {
            if (this.Context != null)
            {
                this.Context.Error(TAG, nameof(Dispose), exception.Message, exception);
            }
            else
            {
                Trace.TraceError($"[{TAG}][Dispose] {exception}");
            }
        }
    }

    private void RemoveCanvasEvents()
    {
        try
        {
            RemoveUIEvents();

            this._canvas.Draw -= Canvas_Draw;
            this._canvas.SizeChanged -= Canvas_SizeChanged;
        }
        catch (Exception exception)
        {
            Trace.TraceError($"[{TAG}][Dispose] {exception}");
        }
    }

    private void AddUIEvents()
    {
        if (this._canvas != null)
        {
            this._canvas.PointerPressed += WPFScreen_PointerPressed;
            this._canvas.PointerEntered += WPFScreen_PointerEntered;
            this._canvas.PointerMoved += WPFScreen_PointerMoved;
            this._canvas.PointerReleased += WPFScreen_PointerReleased;
            this._canvas.PointerWheelChanged += WPFScreen_PointerWheelChanged;
            this._canvas.KeyDown += WPFScreen_KeyDown;
            this._canvas.KeyUp += WPFScreen_KeyUp;
        }
    }

    private void RemoveUIEvents()
    {
        if (this._canvas != null)
        {
            this._canvas.PointerPressed -= WPFScreen_PointerPressed;
            this._canvas.PointerEntered -= WPFScreen_PointerEntered;
            this._canvas.PointerMoved -= WPFScreen_PointerMoved;
            this._canvas.PointerReleased -= WPFScreen_PointerReleased;
            this._canvas.PointerWheelChanged -= WPFScreen_PointerWheelChanged;
            this._canvas.KeyDown -= WPFScreen_KeyDown;
            this._canvas.KeyUp -= WPFScreen_KeyUp;
        }
    }

    private void WPFScreen_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // The position is in canvas device-independent pixels and is truncated to int.
        var point = e.GetCurrentPoint(this._canvas);
        PushMouseMove((int)point.Position.X, (int)point.Position.Y);
    }

    private void WPFScreen_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
    }

    private void WPFScreen_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this._canvas);
        var mouseButton = GetMouseButton(point.Properties);
        PushMouseButtonDown((int)point.Position.X, (int)point.Position.Y, mouseButton);
    }

    private void WPFScreen_KeyUp(object sender, KeyRoutedEventArgs e)
    {
    }

    private void WPFScreen_KeyDown(object sender, KeyRoutedEventArgs e)
    {
    }

    private void WPFScreen_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
    }

    private void WPFScreen_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this._canvas);
        var mouseButton = GetMouseButton(point.Properties);
        PushMouseButtonUp((int)point.Position.X, (int)point.Position.Y, mouseButton);
    }

    private static MouseButton GetMouseButton(PointerPointProperties properties)
    {
        // The button is read from the update kind. Any other kind, including a move, counts as the
        // left button.
        return properties.PointerUpdateKind switch
        {
            PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => MouseButton.Right,
            PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => MouseButton.Middle,
            _ => MouseButton.Left
        };
    }

    /// <summary>
    /// Not used with the WinUI renderer: frames are delivered via <see cref="PushFrame(VideoFrame)"/>.
    /// </summary>
    public void InvokeVideoRendererUpdate()
    {
        // frame-push renderer: the renderer is updated via PushFrame, not by polling
    }

    /// <summary>
    /// Marks the start of video playback: clears the stopped state, drops a held last frame and subscribes to pointer and key events.
    /// </summary>
    public void InvokeStart()
    {
        // The stop flag is cleared first so that frames of the new stream are accepted.
        // Dropped-frame logging is re-armed and leftover frames are freed.
        _frameStopped = false;
        _droppedFrameReported = false;
        DrainQueue();
        if (_frameKept)
        {
            // a new stream started: the held frame belongs to the old one
            _frameKept = false;
            _tempFrame = null;
            InvalidateIntl();
        }
        RemoveUIEvents(); // a restart on the same view must not subscribe twice
        AddUIEvents();
    }

    /// <summary>
    /// Called when the video stream has started rendering.
    /// </summary>
    public void InvokeStartComplete()
    {
    }

    /// <summary>
    /// Marks the end of video playback and repaints the canvas.
    /// </summary>
    public void InvokeStop()
    {
        // The stop flag is set before the drain so new pushes are refused. A push already in
        // flight is drained by Enqueue.
        _frameStopped = true;
        DrainQueue();
        // This decides whether _tempFrame survives; Canvas_Draw redraws it while stopped.
        _frameKept = this.RendererSettings?.KeepLastFrame ?? false;
        if (!_frameKept)
        {
            _tempFrame = null;
        }

        if (_videoWidth > 0 || _videoHeight > 0)
        {
            Trace.TraceInformation($"[VideoView][InvokeStop] WinUI VideoView stopped. Last video size: {_videoWidth}x{_videoHeight}");
            _videoWidth = 0;
            _videoHeight = 0;
        }

        // Repaints so the canvas shows either the held frame or the background.
        InvalidateIntl();
    }

    /// <summary>
    /// Returns the Win32 handle of the underlying control; always <see cref="IntPtr.Zero"/> for this renderer.
    /// </summary>
    /// <returns>Always <see cref="IntPtr.Zero"/>.</returns>
    public IntPtr GetHandle()
    {
        return IntPtr.Zero;
    }

    /// <summary>
    /// Gets the video renderer settings of the attached core engine, or <see langword="null"/> when detached.
    /// </summary>
    [Category("Video renderer")]
    public VideoRendererSettings Video_Renderer
    {
        get
        {
            if (_parent == null)
            {
                return null;
            }

            if (_parent.Video_Renderer == null)
            {
                return null;
            }

            return _parent.Video_Renderer;
        }
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for the specified property.
    /// </summary>
    /// <param name="propertyName">The name of the changed property; inferred from the caller when omitted.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Attaches the view to a VisioForge core engine and subscribes to its frame-buffer events.
    /// </summary>
    /// <param name="parent">The core engine to render frames from.</param>
    public void Attach(IMPVCVECore parent)
    {
        // Only the frame-buffer event is subscribed here; Detach and Dispose remove it.
        this._parent = parent;
        this._parent.OnVideoFrameBufferWPF += Core_OnVideoFrameBufferWPF;
    }

    /// <summary>
    /// Detaches the view from the given core engine and unsubscribes from its frame-buffer events.
    /// </summary>
    /// <param name="parent">The core engine to detach from.</param>
    public void Detach(IMPVCVECore parent)
    {
        if (this._parent == null)
        {
            return;
        }

        this._parent.OnVideoFrameBufferWPF -= Core_OnVideoFrameBufferWPF;
        this._parent = null;
    }

    /// <summary>
    /// Gets the UI engine identifier used internally to dispatch rendering calls.
    /// </summary>
    /// <returns>The <see cref="VideoViewUIEngine"/> value for the WinUI engine.</returns>
    public VideoViewUIEngine GetUIEngine()
    {
        return VideoViewUIEngine.WinUI;
    }

    // PushFrame is frame-push based: the core pushes raw frames to the view.

    private void _core_OnStop(object sender, EventArgs e)
    {
        // Only the flag changes here. Queued frames stay until InvokeStop, ClearUI or Dispose
        // drains them.
        _frameStopped = true;
    }

    private void _core_OnError(object sender, ErrorsEventArgs e)
    {
        // Only fatal errors stop drawing; lower levels keep frames flowing.
        if (e.Level == DebugLevel.Fatal)
        {
            _frameStopped = true;
        }
    }

    private void ClearStatusOverlay()
    {
        var frame = new VideoFrame
        {
            Info = new RAWBaseVideoInfo
            {
                Width = (int)this._canvas.ActualWidth,
                Height = (int)this._canvas.ActualHeight,
                Stride = ImageHelper.GetStrideRGB24((int)this._canvas.ActualWidth),
            }
        };
        frame.Alloc();
    }

    /// <summary>
    /// Returns the current canvas size, measured on the UI thread.
    /// </summary>
    /// <returns>The canvas size in device-independent pixels.</returns>
    public Size GetSize()
    {
        // ActualWidth requires the UI thread; GetSize may also be called off the UI thread
        if (this._canvas.DispatcherQueue?.HasThreadAccess == true)
        {
            this._size = new Size((int)this._canvas.ActualWidth, (int)this._canvas.ActualHeight);
        }

        var size = this._size;
        return new Size(size.Width, size.Height);
    }

    private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Fractional sizes are truncated, matching GetSize.
        this._size = new Size((int)e.NewSize.Width, (int)e.NewSize.Height);
        // No explicit invalidate: WinUI re-arranges itself on size change and the Draw callback handles repaint
    }

    /// <summary>
    /// Not supported; the WinUI view attaches to its <see cref="Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl"/> at construction.
    /// </summary>
    /// <param name="handle">A window handle (unused).</param>
    public void SetHandle(IntPtr handle)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Clears the canvas by stopping frame processing and repainting.
    /// </summary>
    public void ClearUI()
    {
        // Unlike InvokeStop, this drops the held frame even with KeepLastFrame, so the canvas is
        // cleared to the background.
        _frameStopped = true;
        DrainQueue();
        _frameKept = false;
        _tempFrame = null;
        InvalidateIntl();
    }

    /// <summary>
    /// Shows a simple OK message box on the WinUI dispatcher thread.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <returns>Always returns <see cref="MessageBoxResult.None"/>; the dialog result is not captured.</returns>
    public MessageBoxResult ShowMessage(string message)
    {
        if (message == null)
        {
            return MessageBoxResult.None;
        }

        // The dialog is only queued, so this returns before it is shown, and the user's answer is
        // never seen.
        _ = this._canvas.DispatcherQueue.TryEnqueue(() =>
        {
            SdkMessageDialog.Show(this._canvas, message, TAG);
        });

        return MessageBoxResult.None;
    }

    /// <summary>
    /// Shows a simple OK message box asynchronously.
    /// </summary>
    /// <param name="message">The message to display.</param>
    /// <returns>
    /// <see cref="MessageBoxResult.OK"/> when the user clicks OK; <see cref="MessageBoxResult.Cancel"/> when the dialog is closed otherwise;
    /// <see cref="MessageBoxResult.None"/> when there is no message or the dialog fails.
    /// </returns>
    public async Task<MessageBoxResult> ShowMessageAsync(string message)
    {
        if (message == null)
        {
            return MessageBoxResult.None;
        }

        try
        {
            // The dialog is built directly, so this must run on the canvas thread. Otherwise the
            // creation throws and None is returned.
            var dialog = new ContentDialog
            {
                Title = "Message",
                Content = message,
                PrimaryButtonText = "OK",
                SecondaryButtonText = null,
                XamlRoot = this._canvas?.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Closing by any other means, such as Escape, returns a result other than Primary and
            // maps to Cancel.
            return result == ContentDialogResult.Primary
                ? MessageBoxResult.OK
                : MessageBoxResult.Cancel;
        }
        catch (Exception exception)
        {
            if (this.Context != null)
            {
                this.Context.Error(TAG, nameof(ShowMessageAsync), exception.Message, exception);
            }
            else
            {
                Trace.TraceError($"[{TAG}][ShowMessageAsync] {exception}");
            }

            return MessageBoxResult.None;
        }
    }

    private void CommandInvokedHandler(IUICommand command)
    {
    }

    /// <summary>
    /// Message boxes with configurable buttons are not shown by this renderer.
    /// </summary>
    /// <param name="message">The message text (unused).</param>
    /// <param name="caption">The dialog title (unused).</param>
    /// <param name="buttons">The buttons to show (unused).</param>
    /// <returns>Always returns <see cref="MessageBoxResult.None"/>.</returns>
    public MessageBoxResult ShowMessageEx(string message, string caption, MessageBoxDialogButtons buttons)
    {
        return MessageBoxResult.None;
    }

    /// <summary>
    /// Resizing is driven by XAML layout: no-op for this renderer.
    /// </summary>
    /// <param name="round">Rounding precision (unused).</param>
    public void ResizeRoundTo(int round)
    {
        // resizing is handled by WinUI layout
    }

    /// <summary>
    /// No-op for this renderer: repainting is driven by the draw callback.
    /// </summary>
    public void CallRefresh()
    {
    }

    /// <summary>
    /// Invokes <paramref name="method"/> on the canvas UI thread (synchronously when already on it).
    /// </summary>
    /// <param name="method">The delegate to invoke.</param>
    /// <param name="args">Arguments passed to the delegate.</param>
    public void CallInvoke(Delegate method, params object[] args)
    {
        // Invoke returns false only when there is no dispatcher or the enqueue fails. A delegate
        // that throws still counts as run.
        if (!_calls.Invoke(this._canvas.DispatcherQueue, method, args, Context))
        {
            Context?.Warning(TAG, nameof(CallInvoke), "The view's UI thread is shut down; the call did not run.");
        }
    }

    /// <summary>
    /// Gets a value indicating whether the control handle is created: always <see langword="true"/>, the canvas exists from construction.
    /// </summary>
    /// <returns>Always <see langword="true"/>.</returns>
    public bool GetIsHandleCreated()
    {
        return true;
    }

    /// <summary>
    /// Gets a value indicating whether calls must be marshaled to the canvas UI thread.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the canvas has no UI-thread access (calls from <see cref="CallInvoke"/> hop to the UI thread).
    /// </returns>
    public bool GetInvokeRequired()
    {
        // With no dispatcher this reports true, so callers try to marshal.
        return this._canvas.DispatcherQueue?.HasThreadAccess != true;
    }

    /// <summary>
    /// No-op for this renderer: a single canvas control is used and the PictureBox API is not supported.
    /// </summary>
    /// <param name="width">The requested image width (unused).</param>
    /// <param name="height">The requested image height (unused).</param>
    public void PictureBoxCreate(int width, int height)
    {
        // Not supported for now
    }

    /// <summary>
    /// No-op for this renderer: the PictureBox API is not supported.
    /// </summary>
    public void PictureBoxDestroy()
    {
        // Not supported for now
    }

    /// <summary>
    /// No-op for this renderer: the PictureBox API is not supported; the <paramref name="image"/> is disposed.
    /// </summary>
    /// <param name="image">The image to dispose.</param>
    public void PictureBoxSetImage(Bitmap image)
    {
        // Not supported for now
        image?.Dispose();
    }

    /// <summary>
    /// Always returns <see langword="null"/>: the PictureBox API is not supported.
    /// </summary>
    /// <returns>Always <see langword="null"/>.</returns>
    public Bitmap PictureBoxGetImage()
    {
        return null;
    }

    /// <summary>
    /// Always returns <see langword="false"/>: the PictureBox API is not supported.
    /// </summary>
    /// <returns>Always <see langword="false"/>.</returns>
    public bool PictureBoxExists()
    {
        return false;
    }

    // queue capped to a few frames: VideoFrame holds unmanaged memory, an unbounded backlog can exhaust it
    public void PushFrame(VideoFrame frame)
    {
        // The caller keeps ownership when the frame is refused; only the clone below belongs to
        // the view.
        if (!AcceptFrame(frame))
        {
            return;
        }

        // clone: the source buffer is reused, freed and resized once the event ends and after Stop
        Enqueue(frame.Clone());
    }

    private void Enqueue(VideoFrame frame)
    {
        // The flags are checked after enqueuing, not before, so a Stop that drained between
        // AcceptFrame and here cannot leave this frame behind.
        this._queue.Enqueue(frame);

        // a frame can slip in between InvokeStop's drain and _frameStopped becoming visible;
        // drain it here so it is not leaked and Canvas_Draw stops drawing it once stopped
        if (_frameStopped || _disposed)
        {
            DrainQueue();
            return;
        }

        InvalidateIntl();
    }

    /// <summary>
    /// This may run on any thread. ConcurrentQueue hands each frame to one dequeuer only, so each
    /// frame is freed once.
    /// </summary>
    private void DrainQueue()
    {
        while (this._queue.TryDequeue(out var frame))
        {
            frame.Free();
        }
    }

    /// <summary>
    /// Returns false after Stop or Dispose, or when the queue is full. In every refused case the
    /// incoming frame is not queued.
    /// </summary>
    private bool AcceptFrame(VideoFrame frame)
    {
        if (_frameStopped || _disposed)
        {
            return false;
        }

        // The size is recorded even for a frame that is then refused; InvokeStop logs it.
        this._videoWidth = frame.Info.Width;
        this._videoHeight = frame.Info.Height;

        // More than 5 frames queued means the UI is behind. The oldest frame is freed, the new one
        // is refused, and a repaint is requested. Count is a snapshot, so concurrent pushers can
        // briefly exceed the cap.
        if (this._queue.Count > 5)
        {
            // trim oldest frame, don't re-queue the current frame so its buffer is not leaked
            InvalidateIntl();

            if (this._queue.TryDequeue(out var oldFrame))
            {
                oldFrame.Free();
            }

            return false;
        }

        return true;
    }

    private void InvalidateIntl()
    {
        try
        {
            var dispatcher = this._canvas == null ? null : this._canvas.DispatcherQueue; // ?. pattern not working within wpf thread

            if (dispatcher == null)
            {
                return;
            }

            // Invalidate is always queued, even on the UI thread, so the repaint runs after the
            // current work. A false result means the dispatcher is shutting down.
            if (!dispatcher.TryEnqueue(() =>
            {
                this._canvas.Invalidate();
            }))
            {
                this.Context?.Warning(TAG, nameof(PushFrame), "Unable to call WinUI invalidate.");
            }
        }
        catch (Exception exception)
        {
            if (this.Context != null)
            {
                this.Context.Error(TAG, nameof(PushFrame), exception.Message, exception);
            }
            else
            {
                Trace.TraceError($"[{TAG}][PushFrame] {exception}");
            }
        }
    }

    /// <summary>
    /// Not supported; the log dialog API is not available for this renderer.
    /// </summary>
    /// <param name="msg">The message (unused).</param>
    public void LogDialogError(string msg)
    {
        // Not supported for now
    }

    /// <summary>
    /// Not supported; the log dialog API is not available for this renderer.
    /// </summary>
    public void LogDialogClose()
    {
        // Not supported for now
    }

    /// <summary>
    /// Not supported; the log dialog API is not available for this renderer.
    /// </summary>
    public void LogDialogClear()
    {
        // Not supported for now
    }

    /// <summary>
    /// Pushes a multi-plane video frame into the renderer queue.
    /// </summary>
    /// <param name="frame">The multi-plane frame to push.</param>
    public void PushFrame(VideoFrameX frame)
    {
        // The converted frame goes through the same cap, clone and stop checks as any other frame.
        this.PushFrame(frame.ToVideoFrame());
    }

    /// <summary>
    /// Raised when a mouse button is pressed over the canvas.
    /// </summary>
    public event EventHandler<MouseButtonEventArgs> OnMouseButtonDown;

    /// <summary>
    /// Raised when a mouse button is released over the canvas.
    /// </summary>
    public event EventHandler<MouseButtonEventArgs> OnMouseButtonUp;

    /// <summary>
    /// Raised when the mouse moves over the canvas.
    /// </summary>
    public event EventHandler<MouseMoveEventArgs> OnMouseMoved;

    /// <summary>
    /// Raises the <see cref="OnMouseMoved"/> event.
    /// </summary>
    /// <param name="x">Mouse X coordinate.</param>
    /// <param name="y">Mouse Y coordinate.</param>
    public void PushMouseMove(int x, int y)
    {
        // Coordinates are canvas device-independent pixels, truncated by the pointer handlers.
        this.OnMouseMoved?.Invoke(this, new MouseMoveEventArgs() { X = x, Y = y });
    }

    /// <summary>
    /// Raises the <see cref="OnMouseButtonDown"/> event.
    /// </summary>
    /// <param name="x">Mouse X coordinate.</param>
    /// <param name="y">Mouse Y coordinate.</param>
    /// <param name="button">Pressed mouse button.</param>
    public void PushMouseButtonDown(int x, int y, MouseButton button)
    {
        this.OnMouseButtonDown?.Invoke(this, new MouseButtonEventArgs() { X = x, Y = y, Button = button });
    }

    /// <summary>
    /// Raises the <see cref="OnMouseButtonUp"/> event.
    /// </summary>
    /// <param name="x">Mouse X coordinate.</param>
    /// <param name="y">Mouse Y coordinate.</param>
    /// <param name="button">Released mouse button.</param>
    public void PushMouseButtonUp(int x, int y, MouseButton button)
    {
        this.OnMouseButtonUp?.Invoke(this, new MouseButtonEventArgs() { X = x, Y = y, Button = button });
    }

    // -- Thread-safety helpers: WinUI controls must be touched on their DispatcherQueue thread --

    private DispatcherQueue Dispatcher => this._canvas?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// The function is always queued, even when called on the UI thread, so blocking on the task
    /// from that thread would never complete. The function's exceptions end up in the task.
    /// </summary>
    private Task<T> RunOnUiThreadAsync<T>(Func<T> func)
    {
        var tcs = new TaskCompletionSource<T>();
        var dispatcher = this.Dispatcher;
        if (dispatcher == null)
        {
            // With no canvas dispatcher and no dispatcher for the calling thread, the task fails
            // at once instead of never completing.
            tcs.SetException(new InvalidOperationException("RunOnUiThreadAsync: no DispatcherQueue available (call from UI thread or after the canvas is loaded)."));
            return tcs.Task;
        }
        var enqueued = dispatcher.TryEnqueue(() =>
        {
            try
            {
                var r = func();
                tcs.SetResult(r);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        if (!enqueued)
        {
            // A shut-down queue fails the task, so awaiting it does not hang.
            tcs.SetException(new InvalidOperationException("RunOnUiThreadAsync: DispatcherQueue.TryEnqueue returned false."));
        }
        return tcs.Task;
    }


    private Color _backgroundColor = Microsoft.UI.Colors.Black;

    /// <summary>
    /// Gets or sets the background color; setting it repaints the canvas.
    /// </summary>
    public Color BackgroundColor
    {
        get => this._backgroundColor;
        set
        {
            this._backgroundColor = value;
            // Repaints so the new colour shows even while stopped.
            InvalidateIntl();
        }
    }

    /// <summary>
    /// Gets the background color as an <see cref="SkiaSharp.SKColor"/>.
    /// </summary>
    /// <returns>The <see cref="SkiaSharp.SKColor"/>.</returns>
    public SkiaSharp.SKColor GetBackgroundColor()
    {
        // All four channels are copied, alpha included.
        return new SkiaSharp.SKColor(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B, BackgroundColor.A);
    }
}

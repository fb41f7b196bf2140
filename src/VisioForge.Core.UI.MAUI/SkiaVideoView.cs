/*
 * Displays video frames on a SkiaSharp canvas. Frames come either from an attached engine's
 * frame-buffer event, which is subscribed only in CustomFrameBuffer renderer mode, or from
 * PushFrame. NewFrameDelegateMethod runs on the caller's thread: it copies each frame into a
 * pooled byte array and queues it with its size in a queue capped at five. The paint handler runs
 * on the UI thread: it drains that queue, copies the newest frame that matches into one reused
 * BGRA bitmap, and draws the bitmap letterboxed. InvokeStart and InvokeStop switch _frameStopped.
 * With KeepLastFrame set, stopping copies the newest frame into the bitmap so it stays on screen.
 * Byte arrays cycle between _videoQueue and _freeBuffers.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using VisioForge.Core.Types;

namespace VisioForge.Core.UI.MAUI
{
    /// <summary>
    /// Represents a MAUI visual control.
    /// </summary>
    public class SkiaVideoView : SKCanvasView, IDisposable, INotifyPropertyChanged, IVideoView, IVideoViewPushFrame
    {
        #region Private fields
        /// <summary>
        /// The engine set by Attach and cleared by Detach. Video_Renderer, the renderer switch and
        /// the status checks all read through it, and each does nothing useful while it is null.
        /// </summary>
        private IMPVCVECore _parent;

        private IStatusOverlay _statusOverlay;

        /// <summary>
        /// The dispatcher of the UI thread that owns this view.
        /// </summary>
        private Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue;

        private delegate void NewFrameDelegate(VideoFrame frame, bool force);

        /// <summary>
        /// One bitmap, sized to the latest frame. The frame thread replaces it when the size
        /// changes, and the paint handler reads it on the UI thread.
        /// </summary>
        private SKBitmap _frameBitmap;
        /// <summary>
        /// Set by InvokeStop and cleared by InvokeStart. While it is true, incoming frames are
        /// dropped, and paint clears the canvas unless a kept last frame is drawn.
        /// </summary>
        private bool _frameStopped;
        /// <summary>
        /// Records that the last stop kept a frame on screen, so the next InvokeStart repaints to
        /// remove it.
        /// </summary>
        private bool _frameKept;
        /// <summary>
        /// Volatile because the frame thread writes it and paint reads it. True means the bitmap's
        /// pixels are not a frame of the current size or run, so they must not be shown as a kept
        /// frame.
        /// </summary>
        private volatile bool _frameBitmapStale;

        /// <summary>
        /// Holds the value of the FBackgroundImage.
        /// </summary>
        private Microsoft.UI.Xaml.Media.Imaging.BitmapSource FBackgroundImage;

        /// <summary>
        /// Holds the value of the FBackgroundImageStretch.
        /// </summary>
        private Microsoft.Maui.Controls.Stretch FBackgroundImageStretch;

        /// <summary>
        /// Set on start until InvokeStartComplete, so the status overlay is drawn unconditionally
        /// once.
        /// </summary>
        private bool _drawStatusOverride;
        /// <summary>
        /// Set on stop or on a fatal engine error.
        /// </summary>
        private bool _drawStatusDisable;

        private RotateMode _rotate;

        /// <summary>
        /// Drop log flags: each one suppresses repeated log lines for one kind of rejected pushed
        /// frame until a frame is accepted again.
        /// </summary>
        private bool _formatDropLogged;
        private bool _sizeDropLogged;
        #endregion

        /// <summary>
        /// Gets or sets the context.
        /// </summary>
        public BaseContext Context { get; set; }

        /// <summary>
        /// Gets or sets the IStatusOverlay.
        /// </summary>
        [System.ComponentModel.Category("Main")]
        public IStatusOverlay StatusOverlay
        {
            get
            {
                return _statusOverlay;
            }

            set
            {
                _statusOverlay = value;
                OnPropertyChanged("StatusOverlay");
            }
        }

        /// <summary>
        /// Gets or sets the RotateMode.
        /// </summary>
        public RotateMode Rotate
        {
            get
            {
                return _rotate;
            }

            set
            {
                _rotate = value;
                UpdateTransform();
            }
        }

        /// <summary>
        /// Gets or sets the video renderer settings.
        /// </summary>
        public VisioForge.Core.Types.X.VideoRendererSettingsX RendererSettings { get; set; } = VisioForge.Core.Types.X.VideoRendererSettingsX.CreateDefault();

        /// <summary>
        /// The frames waiting to be drawn, in order: a ConcurrentQueue, because frames arrive on the
        /// core's engine thread while the canvas drains them on its UI thread.
        /// <para>
        /// An over-deep queue drops the oldest.
        /// </para>
        /// </summary>
        private ConcurrentQueue<(int width, int height, byte[] data)> _videoQueue = new ConcurrentQueue<(int width, int height, byte[] data)>();

        /// <summary>
        /// Recycled frame buffers. Paint and the queue cap return buffers here, and
        /// NewFrameDelegateMethod takes one of the right length before it allocates.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> _freeBuffers = new System.Collections.Concurrent.ConcurrentQueue<byte[]>();

        /// <summary>
        /// Runs the delegates passed to CallInvoke on the dispatcher.
        /// </summary>
        private readonly VisioForge.Core.UI.WinUI.UIThreadCalls _calls = new VisioForge.Core.UI.WinUI.UIThreadCalls("SkiaVideoView");
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="SkiaVideoView"/> class.
        /// </summary>
        public SkiaVideoView()
        {
            PaintSurface += OnCanvasViewPaintSurface;
            // Captures the constructing thread's dispatcher; this is null off a UI thread. With no
            // dispatcher, RunOnDispatcherSync does nothing, and replaced bitmaps are not queued
            // for disposal.
            _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

            try
            {
                SizeChanged += (sender, args) =>
                {
                };

                Loaded += SkiaVideoView_Loaded;
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), ".ctor", "Constructor initialization failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView..ctor failed: {ex}");
            }
        }
        #endregion

        /// <summary>
        /// Initializes the handles and sizes.
        /// </summary>
        private void SkiaVideoView_Loaded(object sender, EventArgs e)
        {
            // Once loaded, the platform canvas's own dispatcher replaces the one captured in the
            // constructor.
            _dispatcherQueue = ((SkiaSharp.Views.Windows.SKXamlCanvas)Handler.PlatformView).DispatcherQueue;
        }

        /// <summary>
        /// Gets the image layer.
        /// </summary>
        public Image GetImageLayer()
        {
            return null;
        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKCanvas canvas = args.Surface.Canvas;
            // Draw the bitmap as-is, without draining the queue, only when the view is stopped,
            // KeepLastFrame is on, and InvokeStop left a matching frame in the bitmap.
            var drawStale = _frameStopped && (RendererSettings?.KeepLastFrame ?? false) && !_frameBitmapStale;
            if ((_frameStopped && !drawStale) || _frameBitmap == null)
            {
                canvas.Clear(GetBackgroundColor());
                return;
            }

            // Read the field into a local once, because the frame thread may replace it during
            // this paint.
            SKBitmap frameBitmap = _frameBitmap;
            if (frameBitmap != null)
            {
                bool drawn = drawStale;
                if (!drawn)
                {
                    // The out length is the bitmap's byte count. For example, 640x480 BGRA gives
                    // 640*480*4 = 1,228,800.
                    frameBitmap.GetPixels(out var length);
                    var bitmapSize = length.ToInt32();

                    // Take the newest queued frame whose size matches the bitmap; the older ones are recycled.
                    byte[] src = null;
                    // Each matching frame replaces the previous candidate, which goes back to the
                    // pool, so only the newest is copied. Frames that do not match are dequeued
                    // and not returned to the pool.
                    while (_videoQueue.TryDequeue(out var newVideoFrame))
                    {
                        if (newVideoFrame.width == frameBitmap.Width
                            && newVideoFrame.height == frameBitmap.Height
                            && newVideoFrame.data.Length == bitmapSize)
                        {
                            if (src != null)
                                _freeBuffers.Enqueue(src);
                            src = newVideoFrame.data;
                        }
                        // A frame whose size does not match the bitmap - a source format change
                        // mid-capture - is dropped rather than copied.
                    }
                    if (src != null)
                    {
                        // The bitmap is reused across frames, so only the pixel bytes are copied.
                        // The source array is recycled right after.
                        Marshal.Copy(src, 0, frameBitmap.GetPixels(), bitmapSize);
                        _freeBuffers.Enqueue(src);
                        // The bitmap now holds a real frame of its own size, so a later stop with
                        // KeepLastFrame may keep it.
                        _frameBitmapStale = false;
                        drawn = true;
                    }
                }

                if (drawn)
                {
                    // Draw the image with pixel dimensions instead of
                    // assuming 1 pixel == 1/96 logical inch.
                    float targetWidth = (int)CanvasSize.Width;
                    float targetHeight = (int)CanvasSize.Height;
                    // Letterbox example: a 1920x1080 canvas and a 640x480 frame give scale min(3,
                    // 2.25) = 2.25, so the frame is drawn 1440x1080. The centring rectangle below
                    // then starts at x = 240. With letterbox off, the frame fills the whole
                    // canvas.
                    if (RendererSettings?.Letterbox ?? true)
                    {
                        // Keep the last frame's aspect ratio inside the view instead of streching it to the view
                        var scale = Math.Min((double)CanvasSize.Width / frameBitmap.Width, (double)CanvasSize.Height / frameBitmap.Height);
                        targetWidth = (int)Math.Round(frameBitmap.Width * scale);
                        targetHeight = (int)Math.Round(frameBitmap.Height * scale);
                    }

                    // The image is built from the bitmap's pixmap, and both are disposed when this
                    // method returns.
                    using var pixmap = frameBitmap.PeekPixels();
                    using SKImage image = SKImage.FromPixels(pixmap);
                    // Clearing first fills the letterbox bars with the background colour.
                    canvas.Clear(GetBackgroundColor());
                    canvas.DrawImage(image,
                        SKRect.Create(CanvasSize.Width / 2f - targetWidth / 2f, CanvasSize.Height / 2f - targetHeight / 2f, targetWidth, targetHeight),
                        new SKSamplingOptions(SKFilterMode.Linear));
                    return;
                }
                // Nothing new was drawn. The canvas is cleared only when the bitmap is stale, for
                // example just after a size change before any frame of the new size has arrived.
                if (_frameBitmapStale)
                    canvas.Clear(GetBackgroundColor());
            }
        }

        /// <summary>
        /// Handles the OnVideoFrameBufferWPF event of the Core control.
        /// </summary>
        private void Core_OnVideoFrameBufferWPF(object sender, Types.Events.VideoFrameBufferEventArgs e)
        {
            // Frames from the engine are ignored once the view is stopped.
            if (_frameStopped)
                return;

            NewFrameDelegateMethod(e.Frame);
        }

        private void UpdateTransform()
        {
        }

        private void NewFrameDelegateMethod(VideoFrame frame)
        {
            try
            {
                if (_frameStopped)
                    return;

                // A size change allocates a new premultiplied BGRA bitmap and marks it stale, so
                // its uninitialised pixels are never drawn as a kept frame.
                if (_frameBitmap == null || _frameBitmap.Width != frame.Info.Width || _frameBitmap.Height != frame.Info.Height)
                {
                    // Dispose the replaced bitmap on the UI thread, where it may still be drawn.
                    var previous = _frameBitmap;
                    _frameBitmap = new SKBitmap(frame.Info.Width, frame.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                    if (previous != null)
                        _dispatcherQueue?.TryEnqueue(previous.Dispose);
                    _frameBitmapStale = true;
                }

                // Enqueue a size-keyed copy that the canvas consumes on its UI thread. The frame's own
                // buffer is owned by the renderer and may be recycled after this callback returns, so the
                // copy here is the only safe hand-off.
                while (_videoQueue.Count >= 5 && _videoQueue.TryDequeue(out var dropped))
                    _freeBuffers.Enqueue(dropped.data);
                // The trim above drops the oldest entries until fewer than five remain, so adding
                // this frame leaves at most five pending.
                byte[] buffer = null;
                // Pooled buffers of another length, left from an earlier resolution, are dequeued
                // and discarded until one of exactly DataSize bytes is found.
                while (buffer == null && _freeBuffers.TryDequeue(out var reused))
                {
                    if (reused.Length == frame.DataSize)
                        buffer = reused;
                }
                if (buffer == null)
                    buffer = new byte[frame.DataSize];
                // Exactly DataSize bytes are copied from the frame's unmanaged data.
                Marshal.Copy(frame.Data, buffer, 0, frame.DataSize);
                _videoQueue.Enqueue((frame.Info.Width, frame.Info.Height, buffer));

                // The repaint is requested from the frame thread, and the paint handler consumes
                // the queue.
                InvalidateSurface();
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), nameof(NewFrameDelegateMethod), "NewFrameDelegateMethod failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.NewFrameDelegateMethod failed: {ex}");
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SkiaVideoView"/> class.
        /// </summary>
        ~SkiaVideoView()
        {
            // The finalizer runs the same cleanup with disposing false.
            Dispose(false);
        }

        /// <summary>
        /// Dispose object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implement IDispose
        /// </summary>
        /// <param name="disposing">Dispose is being called.</param>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                RemoveUIEvents();

                // Emptying both queues releases all pooled frame arrays.
                _videoQueue?.Clear();
                _freeBuffers.Clear();
                if (_parent != null)
                {
                    // Removes the engine subscriptions so a disposed view receives no more
                    // callbacks.
                    _parent.OnError -= _core_OnError;
                    _parent.OnStop -= _core_OnStop;
                    _parent.OnVideoFrameBufferWPF -= Core_OnVideoFrameBufferWPF;
                }
                // The bitmap is disposed directly here, not through the dispatcher.
                _frameBitmap?.Dispose();
                _frameBitmap = null;
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), nameof(Dispose), "Dispose cleanup failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.Dispose failed: {ex}");
            }
        }

        #region UI public methods

        /// <summary>
        /// Adds the UI events handlers.
        /// </summary>
        private void AddUIEvents()
        {
        }

        /// <summary>
        /// Handles the Resize event of the WFPanel control.
        /// </summary>
        private void WFPanel_Resize(object sender, EventArgs e)
        {
            _parent?.CallVideoRendererUpdate((int)Width, (int)Height, false);
        }

        private void RemoveUIEvents()
        {
        }

        private void WPFScreen_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }

        private void WPFScreen_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }

        private void WPFScreen_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }

        private void WPFScreen_KeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {

        }

        private void WPFScreen_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {

        }

        private void WPFScreen_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {

        }

        private void WPFScreen_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
        }

        public void InvokeVideoRendererUpdate()
        {
            RecreateUI();
        }

        private void ClearUIMain()
        {
            try
            {
                // ClearUIIntl runs on the view's UI thread, and the caller waits for it.
                RunOnDispatcherSync(_dispatcherQueue, ClearUIIntl);
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), nameof(ClearUIMain), "ClearUIMain failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.ClearUIMain failed: {ex}");
            }
        }

        private void ClearUIIntl()
        {
            try
            {
                RemoveUIEvents();

                // Resets the engine's renderer rotation to zero.
                if (Video_Renderer != null)
                    Video_Renderer.RotationAngle = 0;
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), nameof(ClearUIIntl), "ClearUIIntl failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.ClearUIIntl failed: {ex}");
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the UI thread, waiting for it to finish.
        /// </summary>
        private static void RunOnDispatcherSync(Microsoft.UI.Dispatching.DispatcherQueue queue, Action action)
        {
            // With no dispatcher or no action, nothing runs and no error is raised.
            if (queue == null || action == null)
                return;

            // On the UI thread the action runs inline. Queueing it and waiting here would block
            // the thread that has to run it.
            if (queue.HasThreadAccess)
            {
                action();
                return;
            }

            using var done = new System.Threading.ManualResetEventSlim(false);
            Exception captured = null;

            // If the queue refuses the work, for example because it is shut down, the method
            // returns at once instead of waiting forever.
            if (!queue.TryEnqueue(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    captured = ex;
                }
                finally
                {
                    done.Set();
                }
            }))
                return;

            // Blocks the calling thread until the UI thread has run the action.
            done.Wait();

            // An exception from the action is rethrown on the calling thread, where the wrappers
            // log it.
            if (captured != null)
                throw captured;
        }

        private void UpdateBackgroundImage()
        {
            try
            {
                RunOnDispatcherSync(_dispatcherQueue, UpdateBackgroundImageIntl);
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), nameof(UpdateBackgroundImage), "UpdateBackgroundImage failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.UpdateBackgroundImage failed: {ex}");
            }
        }

        private void UpdateBackgroundImageIntl()
        {
            try
            {
                // The UI is cleared when there is no engine, the engine is stopped, or the
                // renderer mode is None.
                if (_parent == null || _parent.State() == PlaybackState.Stop || (Video_Renderer != null && Video_Renderer.VideoRenderer == VideoRendererMode.None))
                {
                    ClearUIIntl();
                    return;
                }
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), nameof(UpdateBackgroundImageIntl), "UpdateBackgroundImageIntl failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.UpdateBackgroundImageIntl failed: {ex}");
            }
        }

        private void RecreateUI()
        {
            RecreateUIIntl();
        }

        private void RecreateUIIntl()
        {
            // The frame handler is removed first, so the mode switch below can add it without it
            // ever being attached twice.
            ClearUIIntl();

            if (_parent != null)
                _parent.OnVideoFrameBufferWPF -= Core_OnVideoFrameBufferWPF;

            if (Video_Renderer == null)
                return;

            Video_Renderer.RotationAngle = 0;

            if (_parent == null)
                return;

            // The view's renderer mode is copied onto the engine. Only CustomFrameBuffer
            // subscribes to frames; None refreshes the background instead.
            switch (Video_Renderer.VideoRenderer)
            {
                case VideoRendererMode.None:
                    _parent.Video_Renderer.VideoRenderer = VideoRendererMode.None;
                    UpdateBackgroundImage();
                    break;
                case VideoRendererMode.CustomFrameBuffer:
                    _parent.Video_Renderer.VideoRenderer = VideoRendererMode.CustomFrameBuffer;
                    _parent.OnVideoFrameBufferWPF += Core_OnVideoFrameBufferWPF;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Methods which is called when rendering begins
        /// </summary>
        public void InvokeStart()
        {
            // Frames queued in the previous run are discarded, and the bitmap is marked stale so a
            // kept frame is not drawn again.
            _videoQueue?.Clear();
            _frameBitmapStale = true;

            _frameStopped = false;
            // A kept frame is on screen. Repainting now drains the empty queue, finds the bitmap
            // stale, and clears the canvas.
            if (_frameKept)
            {
                _frameKept = false;
                InvalidateSurface();
            }

            RecreateUI();

            _drawStatusDisable = false;
            // The override makes the status overlay draw unconditionally until InvokeStartComplete
            // runs.
            _drawStatusOverride = true;

            AddUIEvents();
        }

        public void InvokeStartComplete()
        {
            // Runs one overlay draw on the UI thread, then lowers the override so later draws
            // follow the connection check.
            RunOnDispatcherSync(_dispatcherQueue, DrawStatusOverlayCall);
            _drawStatusOverride = false;
        }

        private void ClearWPFImageIntl()
        {
        }

        private void ClearWPFImage()
        {
            RunOnDispatcherSync(_dispatcherQueue, ClearWPFImageIntl);
        }

        /// <summary>
        /// Methods which called when rendering stops.
        /// </summary>
        public void InvokeStop()
        {
            // Set first, so frame callbacks that arrive during teardown are dropped.
            _frameStopped = true;

            ClearWPFImageIntl();

            ClearUIIntl();

            UpdateBackgroundImageIntl();

            try
            {
                RecreateUIIntl();
            }
            catch (Exception ex)
            {
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), "RecreateUI", "RecreateUIIntl failed", ex);
                else
                    System.Diagnostics.Trace.TraceError($"SkiaVideoView.RecreateUI failed: {ex}");
            }

            // The keep setting is read at stop time and remembered, so InvokeStart knows to clear
            // the kept frame.
            _frameKept = RendererSettings?.KeepLastFrame ?? false;
            if (_frameKept)
            {
                // Keep the most recent frame on screen instead of clearing to the background color:
                // copy the newest queued frame into the bitmap, or mark the bitmap stale when the
                // frame's size no longer matches it.
                (int width, int height, byte[] data) newest = default((int width, int height, byte[] data));
                var haveNewest = false;
                // Only the last entry of the queue is kept. Older frames are dequeued and then
                // released by the clear below.
                while (_videoQueue.TryDequeue(out var queued))
                {
                    newest = queued;
                    haveNewest = true;
                }
                var frameBitmap = _frameBitmap;
                if (haveNewest && frameBitmap != null)
                {
                    frameBitmap.GetPixels(out var length);
                    var bitmapSize = length.ToInt32();
                    // The kept frame is copied only if it matches the bitmap exactly. Otherwise
                    // the bitmap is marked stale and paint clears to the background.
                    if (newest.width == frameBitmap.Width
                        && newest.height == frameBitmap.Height
                        && newest.data.Length == bitmapSize)
                    {
                        Marshal.Copy(newest.data, 0, frameBitmap.GetPixels(), bitmapSize);
                        _frameBitmapStale = false;
                    }
                    else
                        _frameBitmapStale = true;
                }
            }
            // The queue and pool are emptied on every stop, whether or not a frame was kept.
            _videoQueue?.Clear();
            _freeBuffers.Clear();

            // The repaint shows either the kept frame or the background.
            InvalidateSurface();
        }

        /// <summary>
        /// Gets handle of the player.
        /// </summary>
        public IntPtr GetHandle()
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Gets the video renderer settings.
        /// </summary>
        [System.ComponentModel.Category("Video renderer")]
        public VideoRendererSettings Video_Renderer
        {
            get
            {
                // Returns null while no engine is attached, so callers must check before use.
                if (_parent == null)
                    return null;

                if (_parent.Video_Renderer == null)
                    return null;

                return _parent.Video_Renderer;
            }
        }

        /// <summary>
        /// Gets or sets source for background <see cref="Image"/>.
        /// </summary>
        [System.ComponentModel.Category("Main")]
        public Microsoft.UI.Xaml.Media.Imaging.BitmapSource BackgroundImage_Source
        {
            get
            {
                return FBackgroundImage;
            }

            set
            {
                FBackgroundImage = value;
                // Each background setter refreshes the UI on the dispatcher and then raises a
                // property change.
                UpdateBackgroundImage();
                OnPropertyChanged("BackgroundImage_Source");
            }
        }

        /// <summary>
        /// Gets or sets background image stretch.
        /// </summary>
        [System.ComponentModel.Category("Main")]
        public Microsoft.Maui.Controls.Stretch BackgroundImage_Stretch
        {
            get
            {
                return FBackgroundImageStretch;
            }

            set
            {
                FBackgroundImageStretch = value;
                UpdateBackgroundImage();
                OnPropertyChanged("BackgroundImage_Stretch");
            }
        }

        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        public void Attach(IMPVCVECore parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Handles the detaching from the engine.
        /// </summary>
        public void Detach(IMPVCVECore parent)
        {
            if (_parent == null)
                return;

            // The argument is not compared: whatever engine is attached is unsubscribed and
            // released.
            _parent.OnVideoFrameBufferWPF -= Core_OnVideoFrameBufferWPF;
            _parent = null;
        }

        public VideoViewUIEngine GetUIEngine()
        {
            return VideoViewUIEngine.SkiaSharpFrame;
        }

        private void _core_OnStop(object sender, EventArgs e)
        {
            _drawStatusDisable = true;
            _drawStatusOverride = false;
        }

        private void _core_OnError(object sender, Types.Events.ErrorsEventArgs e)
        {
            // Only the first fatal error changes the status flags. Later errors are ignored once
            // drawing is disabled.
            if (e.Level == DebugLevel.Fatal && !_drawStatusDisable)
            {
                _drawStatusDisable = true;
                _drawStatusOverride = false;
            }
        }

        private void DrawStatusOverlay()
        {
        }

        private void DrawStatusOverlayCall()
        {
            if (_drawStatusOverride)
            {
                DrawStatusOverlay();
                return;
            }

            // Outside the forced draw, the overlay is drawn only for a video capture engine that
            // is playing with no source connected.
            if (_parent != null && _parent.State() == Types.PlaybackState.Play && _parent is VisioForge.Core.VideoCapture.VideoCaptureCore c && !c.IsSourceConnected())
            {
                DrawStatusOverlay();
            }
        }
        #endregion

        /// <summary>
        /// Gets the size of the view.
        /// </summary>
        public VisioForge.Core.Types.Size GetSize()
        {
            return new VisioForge.Core.Types.Size(0, 0);
        }

        public void SetHandle(IntPtr handle)
        {
        }

        /// <summary>
        /// Clears the UI.
        /// </summary>
        public void ClearUI()
        {
            ClearUIMain();
            ClearWPFImage();
        }

        /// <summary>
        /// Shows a message to the user on the UI thread.
        /// </summary>
        public MessageBoxResult ShowMessage(string message)
        {
            // The dialog is queued on the dispatcher, and OK is returned at once without waiting
            // for the user.
            if (message != null)
                Dispatcher.Dispatch(() => ShowMessageDialog(message));

            return MessageBoxResult.OK;
        }

        private void ShowMessageDialog(string message)
        {
            // With a platform element, the dialog opens at once. Otherwise it is deferred to
            // Loaded by a handler that removes itself after firing once.
            if (Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement element)
            {
                VisioForge.Core.UI.WinUI.SdkMessageDialog.Show(element, message, "SkiaVideoView");
                return;
            }

            System.Diagnostics.Trace.TraceError("[SkiaVideoView][ShowMessage] The view is in no window yet; the message shows when it is loaded: " + message);

            EventHandler onLoaded = null;
            onLoaded = (sender, args) =>
            {
                Loaded -= onLoaded;
                ShowMessageDialog(message);
            };
            Loaded += onLoaded;
        }

        public MessageBoxResult ShowMessageEx(string message, string caption, MessageBoxDialogButtons buttons)
        {
            return MessageBoxResult.None;
        }

        public void ResizeRoundTo(int round)
        {
        }

        public void CallRefresh()
        {
        }

        /// <summary>
        /// Runs the method on the view's UI thread.
        /// </summary>
        public void CallInvoke(Delegate method, params object[] args)
        {
            // A warning is logged when the call could not be run on the UI thread.
            if (!_calls.Invoke(_dispatcherQueue, method, args, Context))
                Context?.Warning(nameof(SkiaVideoView), nameof(CallInvoke), "The view's UI thread is shut down; the call did not run.");
        }

        public bool GetIsHandleCreated()
        {
            return true;
        }

        public bool GetInvokeRequired()
        {
            // Also true when no dispatcher is known, so callers marshal instead of touching the
            // view directly.
            return _dispatcherQueue?.HasThreadAccess != true;
        }

        public void PictureBoxCreate(int width, int height)
        {
        }

        public void PictureBoxDestroy()
        {
        }

        public void PictureBoxSetImage(System.Drawing.Bitmap image)
        {
            // The image passed in is disposed, not shown.
            image?.Dispose();
        }

        public System.Drawing.Bitmap PictureBoxGetImage()
        {
            return null;
        }

        public bool PictureBoxExists()
        {
            return false;
        }

        /// <summary>
        /// Pushes a BGRA frame to draw.
        /// </summary>
        public void PushFrame(VideoFrame frame)
        {
            // Frames of this type carry no format, so they are treated as BGRA, and only their
            // size is checked.
            if (!AcceptPushedFrame(true, null, frame.Info.Width, frame.Info.Height, frame.DataSize))
                return;

            NewFrameDelegateMethod(frame);
        }

        public void LogDialogError(string msg)
        {
        }

        public void LogDialogClose()
        {
        }

        public void LogDialogClear()
        {
        }

        /// <summary>
        /// Pushes a frame to draw; only BGRA frames are drawn.
        /// </summary>
        public void PushFrame(VisioForge.Core.Types.X.VideoFrameX frame)
        {
            // Non-BGRA frames are rejected, and the format name goes into the log message.
            var bgra = frame.Format == VisioForge.Core.Types.X.VideoFormatX.BGRA;
            if (!AcceptPushedFrame(bgra, bgra ? null : frame.Format.ToString(), frame.Width, frame.Height, frame.DataSize))
                return;

            NewFrameDelegateMethod(frame.ToVideoFrame());
        }

        /// <summary>
        /// Checks that a pushed frame is tightly packed BGRA; each kind of drop is logged once until a frame is accepted again.
        /// </summary>
        private bool AcceptPushedFrame(bool bgra, string format, int width, int height, long dataSize)
        {
            // The size is computed in long to avoid int overflow. For example, 1280x720 needs
            // 1280*720*4 = 3,686,400 bytes, and any padded stride fails the check.
            long expectedSize = (long)width * height * 4;
            string reason;
            bool alreadyLogged;

            if (!bgra)
            {
                reason = "only BGRA frames are drawn, got " + format;
                // The previous flag value decides whether to log, and the flag is then raised, so
                // a run of bad frames logs only once.
                alreadyLogged = _formatDropLogged;
                _formatDropLogged = true;
            }
            else if (dataSize != expectedSize)
            {
                reason = $"a {width}x{height} frame must be {expectedSize} bytes (BGRA, 4 bytes a pixel, no row padding), got {dataSize}";
                alreadyLogged = _sizeDropLogged;
                _sizeDropLogged = true;
            }
            else
            {
                // An accepted frame resets both flags, so the next bad frame is logged again.
                _formatDropLogged = false;
                _sizeDropLogged = false;
                return true;
            }

            if (!alreadyLogged)
            {
                var text = "Frame dropped: " + reason + ".";
                if (Context != null)
                    Context.Error(nameof(SkiaVideoView), "PushFrame", text);
                else
                    System.Diagnostics.Trace.TraceError("SkiaVideoView.PushFrame: " + text);
            }

            return false;
        }

        public event EventHandler<VisioForge.Core.Types.X.Events.MouseButtonEventArgs> OnMouseButtonDown;

        public event EventHandler<VisioForge.Core.Types.X.Events.MouseButtonEventArgs> OnMouseButtonUp;

        public event EventHandler<VisioForge.Core.Types.X.Events.MouseMoveEventArgs> OnMouseMoved;

        public void PushMouseMove(int x, int y)
        {
            OnMouseMoved?.Invoke(this, new VisioForge.Core.Types.X.Events.MouseMoveEventArgs { X = x, Y = y });
        }

        public void PushMouseButtonDown(int x, int y, MouseButton button)
        {
            OnMouseButtonDown?.Invoke(this, new VisioForge.Core.Types.X.Events.MouseButtonEventArgs { X = x, Y = y, Button = button });
        }

        public void PushMouseButtonUp(int x, int y, MouseButton button)
        {
            OnMouseButtonUp?.Invoke(this, new VisioForge.Core.Types.X.Events.MouseButtonEventArgs { X = x, Y = y, Button = button });
        }

        /// <summary>
        /// Gets the view's background color: the solid background brush, else the background color, else black.
        /// </summary>
        public SKColor GetBackgroundColor()
        {
            // A solid background brush takes precedence over BackgroundColor.
            var brush = Background as SolidColorBrush;
            if (brush != null && brush.Color != null)
            {
                // MAUI channels run from 0 to 1 and are scaled to bytes. For example, 0.5 gives
                // 127.5, which Math.Round rounds to the even value 128.
                return new SKColor(
                    (byte)Math.Round(brush.Color.Red * 255f),
                    (byte)Math.Round(brush.Color.Green * 255f),
                    (byte)Math.Round(brush.Color.Blue * 255f),
                    (byte)Math.Round(brush.Color.Alpha * 255f));
            }

            var color = BackgroundColor;
            if (color != null)
            {
                return new SKColor(
                    (byte)Math.Round(color.Red * 255f),
                    (byte)Math.Round(color.Green * 255f),
                    (byte)Math.Round(color.Blue * 255f),
                    (byte)Math.Round(color.Alpha * 255f));
            }

            // Black is used when neither a brush colour nor a background colour is set.
            return SKColors.Black;
        }
    }
}

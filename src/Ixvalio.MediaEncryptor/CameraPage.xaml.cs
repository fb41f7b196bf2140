/*
 * Runs a full-screen camera that previews, takes photos and records video, and writes every
 * capture encrypted into a library folder. One MediaBlocks pipeline is built per start: the camera
 * feeds a tee whose first output goes to the on-screen renderer and whose second goes through a
 * one-buffer queue to a sample grabber that keeps the latest frame. While a recording writer is
 * open, a third output goes to an encoder, an mp4 muxer and a stream sink into that writer.
 * Starting or stopping a recording therefore tears the pipeline down and builds a new one.
 * StopAsync is memoized, so every close path shares one shutdown, and frame and thumbnail byte
 * arrays are zeroed once they have been used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SkiaSharp;
using VisioForge.Core;
using VisioForge.Core.MediaBlocks.Sources;
using VisioForge.Core.MediaBlocks.VideoProcessing;
using VisioForge.Core.MediaBlocks.Sinks;
using VisioForge.Core.MediaBlocks.Special;
using VisioForge.Core.MediaBlocks.AudioEncoders;
using VisioForge.Core.MediaBlocks.VideoEncoders;
using VisioForge.Core.MediaBlocks.VideoRendering;
using VisioForge.Core.PhotoCapture;
using VisioForge.Core.MediaBlocks;
using VisioForge.Core.Types.Events;
using VisioForge.Core.Types.X;
using VisioForge.Core.Types.X.AudioEncoders;
using VisioForge.Core.Types.X.Sources;
using VisioForge.Core.Types.X.Special;
using VisioForge.Core.Types.X.VideoEncoders;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using VisioForge.Core.Types;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// The in-app camera: a live preview with photo, video and a gallery shortcut.
/// Preview, still capture and recording all run off the same camera block of one
/// pipeline, so a photo and a recorded video can never fight over the device.
/// </summary>
public partial class CameraPage : ContentPage
{
    /// <summary>
    /// Preference key for the chosen video height; ChosenHeight reads it with 1080 as the default.
    /// </summary>
    const string HeightKey = "CameraHeight";
    /// <summary>
    /// JPEG quality used only when a photo falls back to encoding the last preview frame.
    /// </summary>
    const int JpegQuality = 92;
    /// <summary>
    /// Preference key for the microphone toggle, which is on by default.
    /// </summary>
    const string SoundKey = "CameraSound";

    /// <summary>How many frames a video keeps as covers while recording; once all
    /// are taken, every second one is dropped and frames come half as often.</summary>
    const int KeptFrames = 12;
    /// <summary>
    /// At most this many of the kept frames are handed to the writer as covers, picked evenly
    /// across the recording.
    /// </summary>
    const int CardFrames = 6;
    readonly string _folder;
    readonly LibraryPassword _password;
    /// <summary>
    /// Completed by CloseAsync only after the page has been popped, so Closed does not finish while
    /// the app is locking.
    /// </summary>
    readonly TaskCompletionSource _closed = new();
    /// <summary>
    /// Candidate preview heights, each paired with a width of height * 16 / 9.
    /// </summary>
    static readonly int[] Heights = [720, 1080, 2160];
    VideoCaptureDeviceInfo? _camera;
    VideoCaptureDeviceInfo[] _cameras = [];
    MediaBlocksPipeline? _pipeline;
    SystemVideoSourceBlock? _source;
    VideoSampleGrabberBlock? _grabber;
    /// <summary>
    /// Set once by StopAsync; while non-null, no new start, shot, switch or size change may begin.
    /// </summary>
    Task? _stopping;
    /// <summary>
    /// Every photo save is chained onto this task so that StopCoreAsync can wait for all of them.
    /// </summary>
    Task _saving = Task.CompletedTask;
    /// <summary>
    /// The latest start attempt. Starting is true until it completes, and StopCoreAsync waits up to
    /// five seconds for it.
    /// </summary>
    Task<bool> _start = Task.FromResult(false);
    /// <summary>
    /// Ensures the camera set-up in OnAppearing runs only on the first appearance.
    /// </summary>
    bool _started;
    /// <summary>
    /// Tap counter, so that only the most recent tap hides the focus marker and resets the focus.
    /// </summary>
    int _focusTaps;
    (VideoCaptureDeviceInfo Camera, double X, double Y)? _focus;
    Window? _window;
    /// <summary>
    /// Zoom state. The zoom stays within [_minZoom, _maxZoom], and _pinchStart is the base that
    /// each pinch update multiplies.
    /// </summary>
    double _zoom = 1, _lensScale = 1, _minZoom = 1, _maxFactor = 1, _pinchStart = 1, _maxZoom = 1;
    /// <summary>
    /// Each lens chip on screen, paired with the zoom it selects.
    /// </summary>
    readonly List<(double Zoom, Button Lens)> _lenses = [];
    bool _light, _sound = Preferences.Default.Get(SoundKey, true);
    bool _capturing, _video;
    /// <summary>
    /// Incremented by ShowStatus, so a pending toast hides itself only when no newer message has
    /// been shown.
    /// </summary>
    int _message;
    /// <summary>
    /// Path and thumbnail of the last saved capture, shown on the gallery shortcut button.
    /// </summary>
    string? _last;
    byte[]? _lastThumbnail;
    bool _hasAudio;
    /// <summary>
    /// Whether the running pipeline has a recording branch; StopPipelineAsync derives its stop
    /// argument from it.
    /// </summary>
    bool _pipelineRecords;
    AudioCaptureDeviceInfo? _microphone;
    /// <summary>
    /// Interval between cover frames and the recording time at which the next one is due; AddFrame
    /// doubles the interval.
    /// </summary>
    TimeSpan _frameEvery;
    TimeSpan _nextFrame;
    /// <summary>
    /// Size text taken from the latest grabbed frame, used in the saved-video toast.
    /// </summary>
    string? _recordedSize;
    /// <summary>
    /// The running finish or discard of a recording. Recording stays true until it completes.
    /// </summary>
    Task _finishing = Task.CompletedTask;
    /// <summary>
    /// The running cover-frame grab, so that at most one is in flight at a time.
    /// </summary>
    Task _framing = Task.CompletedTask;
    readonly Stopwatch _recorded = new();
    /// <summary>
    /// JPEG cover frames collected during the current recording.
    /// </summary>
    readonly List<byte[]> _frames = [];
    static readonly Color Glass = Color.FromArgb("#8C000000");
    static readonly Color RecordRed = Color.FromArgb("#E5484D");
    static Color Accent => (Color)Application.Current!.Resources["Primary"];

    bool Starting => !_start.IsCompleted;

    bool Shooting => _capturing;

    /// <summary>
    /// True from the moment a writer exists until its finish task completes, so the buttons stay
    /// locked while the file is being finalized.
    /// </summary>
    bool Recording => _writer != null || !_finishing.IsCompleted;

    /// <summary>
    /// Each destination path is added before its file is written, so a path is listed even when
    /// that write later fails.
    /// </summary>
    public List<string> Written { get; } = [];

    public CameraPage(string folder, LibraryPassword password)
    {
        InitializeComponent();
        _folder = folder;
        _password = password;
        // The pinch recognizer is attached in code and drives Preview_Pinched.
        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += Preview_Pinched;
        bvGestures.GestureRecognizers.Add(pinch);
        // The shutter graphic dims to half opacity whenever the shutter button is disabled.
        btShutter.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsEnabled))
                gdShutter.Opacity = btShutter.IsEnabled ? 1 : 0.5;
        };
    }

    /// <summary>
    /// Example on a tall 400x800 area: ratio 0.5625, width = max(400, 800*0.5625 = 450) = 450,
    /// height = 800, and x = (400 - 450) / 2 = -25, so 25 units are cropped on each side.
    /// </summary>
    void Root_SizeChanged(object? sender, EventArgs e)
    {
        // 9:16 on a tall screen, 16:9 on a wide one; filling the area may crop.
        var ratio = root.Width < root.Height ? 9.0 / 16 : 16.0 / 9;
        var width = Math.Max(root.Width, root.Height * ratio);
        var height = width / ratio;
        AbsoluteLayout.SetLayoutBounds(videoView, new Rect(
            (root.Width - width) / 2, (root.Height - height) / 2, width, height));
    }

    /// <summary>
    /// Completes once the page has closed itself; callers can then read Open.
    /// </summary>
    public Task Closed => _closed.Task;

    /// <summary>
    /// Set by Last_Clicked to the path of the last capture before closing, for the caller to open.
    /// </summary>
    public string? Open { get; private set; }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_started) return;
        _started = true;
        ShowSound();
        ShowMode();
        // Window can still be null when the page appears, so the first application window is used
        // as a fallback for the Stopped subscription.
        _window = Window ?? Application.Current?.Windows.FirstOrDefault();
        if (_window != null) _window.Stopped += Window_Stopped;
        try
        {
            if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
            {
                ShowStatus(AppResources.Camera_NoPermission);
                return;
            }
            _cameras = await SystemVideoSourceBlock.GetDevicesAsync();
            // A back-facing camera is preferred, otherwise the first device found.
            _camera = _cameras.FirstOrDefault(camera => !IsFront(camera)) ?? _cameras.FirstOrDefault();
            if (_camera == null)
            {
                ShowStatus(AppResources.Camera_NoCamera);
                return;
            }
            // The switch button shows only when both front and back cameras exist.
            btSwitch.IsVisible = _cameras.Any(IsFront) && _cameras.Any(camera => !IsFront(camera));
            await StartCameraAsync();
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
    }

    /// <summary>
    /// The first call starts the shutdown and every later call gets the same task back.
    /// </summary>
    public Task StopAsync() => _stopping ??= StopCoreAsync();

    /// <summary>
    /// The order matters: wait briefly for a start in progress, then for pending photo saves, then
    /// finish any recording, and finally stop the pipeline. Each stage logs its own failure so that
    /// the later stages still run.
    /// </summary>
    async Task StopCoreAsync()
    {
        if (_window != null) _window.Stopped -= Window_Stopped;
        // The wait is capped at five seconds, so a start that hangs cannot block closing.
        await Task.WhenAny(_start, Task.Delay(TimeSpan.FromSeconds(5)));
        try
        {
            await _saving;
            await FinishRecordingAsync();
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "camera");
            Log("recording end failed: " + ex.Message);
        }
        try { await StopPipelineAsync(); }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "camera");
            Log("stop failed: " + ex.Message);
        }
        // While the app lock is engaging, the cached thumbnail is cleared even though the page is
        // not popped.
        if (AppLock.IsLocking) ForgetLast();
    }

    async void Window_Stopped(object? sender, EventArgs e) => await CloseAsync();

    async void Back_Clicked(object? sender, EventArgs e) => await CloseAsync();

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        // Returning true consumes the hardware back press, and the page closes itself
        // asynchronously after stopping.
        return true;
    }

    /// <summary>
    /// Pops the page only when it is still the top modal page and the app is not locking. Only in
    /// that case are the last thumbnail cleared and Closed completed.
    /// </summary>
    async Task CloseAsync()
    {
        try
        {
            await StopAsync();
            if (!AppLock.IsLocking && Navigation.ModalStack.LastOrDefault() == this)
            {
                await Navigation.PopModalAsync();
                ForgetLast();
                _closed.TrySetResult();
            }
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
    }

    /// <summary>
    /// Returns false without doing anything if a start is already running. Switch and size are
    /// disabled during the start, and the finally block re-enables them according to the current
    /// state.
    /// </summary>
    async Task<bool> StartCameraAsync()
    {
        if (Starting) return false;
        btSwitch.IsEnabled = btSize.IsEnabled = false;
        // _start is assigned before the await so that Starting sees this attempt at once.
        try { return await (_start = StartCameraCoreAsync()); }
        finally { UpdateButtons(); }
    }

    /// <summary>
    /// Always disposes the previous pipeline first, then bails out if a stop has begun. The graph
    /// is rebuilt from scratch, with a recording branch when _writer is set.
    /// </summary>
    async Task<bool> StartCameraCoreAsync()
    {
        await StopPipelineAsync();
        if (_camera == null || _stopping != null) return false;
        var height = ShowSize();
        VideoFrameRate rate = default;
        // The requested format is 16:9 at the chosen height, for example 1920x1080 for 1080; if
        // the camera lacks it, an HD or any available format is used instead.
        var format = _camera.GetVideoFormatAndFrameRate(height * 16 / 9, height, ref rate)
            ?? _camera.GetHDOrAnyVideoFormatAndFrameRate(ref rate);
        if (format == null)
        {
            ShowStatus(AppResources.Camera_NoCamera);
            return false;
        }
        // Photo capture is enabled only on a pipeline without a recording branch.
        var settings = new VideoCaptureDeviceSourceSettings(_camera) { Format = format.ToFormat(), EnablePhotoCapture = _writer == null };
        settings.Format.FrameRate = rate;
        var pipeline = _pipeline = new MediaBlocksPipeline();
        _pipelineRecords = _writer != null;
        var reported = 0;
        // The flag makes sure only the first error of this pipeline is logged and shown. The
        // status update is marshalled to the main thread.
        pipeline.OnError += (_, args) =>
        {
            if (Interlocked.Exchange(ref reported, 1) == 0)
            {
                Log(args.Message);
                Telemetry.Error("camera");
                MainThread.BeginInvokeOnMainThread(() => ShowStatus(AppResources.Camera_Failed));
            }
        };
        _source = new SystemVideoSourceBlock(settings);
        // SaveLastFrame keeps the newest BGRA frame, which serves as the cover source and as the
        // photo fallback.
        _grabber = new VideoSampleGrabberBlock(VideoFormatX.BGRA, true, false) { SaveLastFrame = true };
        var renderer = new VideoRendererBlock(pipeline, videoView.GetVideoView()) { IsSync = false };
        // Tee outputs: 0 feeds the preview, 1 feeds the grabber, and 2 exists only while
        // recording.
        var tee = new TeeBlock(_writer != null ? 3 : 2, MediaBlockPadMediaType.Video);
        pipeline.Connect(_source.Output, tee.Input);
        pipeline.Connect(tee.Outputs[0], renderer.Input);
        // The one-buffer queue leaks downstream, so a slow grabber drops frames instead of holding
        // up the tee and the preview.
        var queue = new QueueBlock(new TeeQueueSettings { MaxSizeBuffers = 1, Leaky = TeeQueueLeaky.Downstream });
        pipeline.Connect(tee.Outputs[1], queue.Input);
        pipeline.Connect(queue.Output, _grabber.Input);
        if (_writer != null)
            ConnectRecording(pipeline, tee.Outputs[2], height, format.Width, format.Height, rate.Value);
        // The license is applied before the pipeline starts.
        await SdkLicense.ApplyAsync(pipeline);
        if (!await pipeline.StartAsync(false))
        {
            ShowStatus(AppResources.Camera_NoCamera);
            await StopPipelineAsync();
            return false;
        }
        // After a successful start, the lens chips, zoom and light button are refreshed for this
        // camera.
        ShowLenses();
        ApplyZoom();
        ApplyLight();
        try
        {
            // A saved focus point is reapplied only for the same camera; it is cleared when it
            // belongs to another camera or FocusAt rejects it.
            if (_focus is not { } focus || focus.Camera != _camera || !FocusAt(focus.X, focus.Y))
                _focus = null;
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); }
        btShutter.IsEnabled = true;
        return true;
    }

    /// <summary>
    /// Builds the recording branch. Video goes through HEVC when that is enabled, otherwise through
    /// H.264, into an mp4 muxer. When _hasAudio is set, the microphone feeds AAC into the muxer's
    /// second input. The mux output streams into _writer.
    /// </summary>
    void ConnectRecording(MediaBlocksPipeline pipeline, MediaBlockPad video, int height, int width, int frameHeight, double rate)
    {
        MediaBlock encoder = (MediaBlock?)HevcEncoder(height, (width, frameHeight), rate) ?? H264Encoder(height);
        pipeline.Connect(video, encoder.Input);
        var settings = new CustomMediaBlockSettings("mp4mux");
        settings.Pads.Add(new CustomMediaBlockPad(MediaBlockPadDirection.In, MediaBlockPadMediaType.Video));
        if (_hasAudio)
            settings.Pads.Add(new CustomMediaBlockPad(MediaBlockPadDirection.In, MediaBlockPadMediaType.Audio));
        settings.Pads.Add(new CustomMediaBlockPad(MediaBlockPadDirection.Out, MediaBlockPadMediaType.Any));
        var muxer = new CustomMediaBlock(settings);
        // The flag is copied so the pad-request callback uses the value for this pipeline even if
        // _hasAudio changes later.
        var hasAudio = _hasAudio;
        // The muxer element's video pad, and its audio pad when audio is present, are requested as
        // the element is added.
        muxer.OnElementAdded += (_, element) =>
        {
            element.RequestPadSimple("video_%u");
            if (hasAudio) element.RequestPadSimple("audio_%u");
        };
        pipeline.Connect(encoder.Output, muxer.Inputs[0]);
        if (_hasAudio && _microphone is { } microphone)
        {
            var audio = new SystemAudioSourceBlock(microphone.CreateSourceSettings(microphone.GetDefaultFormat()));
            var aac = new AACEncoderBlock((IAACEncoderSettings?)null);
            pipeline.Connect(audio.Output, aac.Input);
            pipeline.Connect(aac.Output, muxer.Inputs[1]);
        }
        pipeline.Connect(muxer.Output, new StreamSinkBlock(_writer!).Input);
    }

    /// <summary>
    /// Returns null when the HEVC setting is off, which makes ConnectRecording fall back to H.264.
    /// </summary>
    static HEVCEncoderBlock? HevcEncoder(int height, (int Width, int Height) frame, double rate)
    {
        if (!AppSettings.CameraHevc) return null;
        var settings = HEVCEncoderBlock.GetDefaultSettings();
        settings.Bitrate = AppSettings.CameraKbps(height, true);
        return new HEVCEncoderBlock(settings);
    }

    static H264EncoderBlock H264Encoder(int height)
    {
        var settings = H264EncoderBlock.GetDefaultSettings();
        settings.Bitrate = AppSettings.CameraKbps(height, false);
        return new H264EncoderBlock(settings);
    }

    /// <summary>
    /// The shutter is disabled and the fields are cleared before awaiting, so handlers running
    /// during the stop see no source or grabber. The pipeline is disposed even if stopping throws.
    /// </summary>
    async Task StopPipelineAsync()
    {
        btShutter.IsEnabled = false;
        if (_pipeline is not { } pipeline) return;
        _pipeline = null;
        _source = null;
        _grabber = null;
        try { await pipeline.StopAsync(!_pipelineRecords); }
        finally { await pipeline.DisposeAsync(); }
    }

    /// <summary>
    /// Example: formats 1280x720, 1920x1080 and 1440x1080 give [720, 1080]. A camera with no
    /// matching format gives [720].
    /// </summary>
    List<int> Sizes() =>
        // Only 16:9 formats are offered, even when a camera has other sizes.
        Heights.Where(height => _camera?.VideoFormats.Any(
            format => format.Height == height && format.Width == height * 16 / 9) == true)
            .DefaultIfEmpty(Heights[0]).ToList();

    /// <summary>
    /// Example: with sizes [720, 1080] and a stored 2160, the result is 1080; with sizes [1080,
    /// 2160] and a stored 720, the result is 1080.
    /// </summary>
    int ChosenHeight()
    {
        var sizes = Sizes();
        // The largest size up to what was asked for; the first when all are larger.
        var wanted = Preferences.Default.Get(HeightKey, 1080);
        return sizes.LastOrDefault(height => height <= wanted, sizes[0]);
    }

    static string SizeName(int height) =>
        height == 2160 ? AppResources.Camera_Size4K : string.Format(CultureInfo.CurrentCulture, AppResources.Camera_SizeP, height);

    int ShowSize()
    {
        var height = ChosenHeight();
        // The size button is hidden when the camera offers just one size.
        btSize.IsVisible = Sizes().Count > 1;
        btSize.Text = SizeName(height);
        SemanticProperties.SetDescription(btSize, string.Format(CultureInfo.CurrentCulture, AppResources.Camera_Size, btSize.Text));
        return height;
    }

    /// <summary>Whether a camera faces the user.</summary>
    static bool IsFront(VideoCaptureDeviceInfo camera) => false;

    /// <summary>Whether a back camera is wide-angle.</summary>
    bool IsUltraWide(VideoCaptureDeviceInfo camera) => false;

    /// <summary>
    /// Cycles to the next size and wraps around: with [720, 1080, 2160] and 2160 chosen, (2 + 1) %
    /// 3 = 0 picks 720. The new height is stored before the restart, which reads it back.
    /// </summary>
    async void Size_Clicked(object? sender, EventArgs e)
    {
        var sizes = Sizes();
        if (_stopping != null || Starting || Recording || Shooting) return;
        // The new height is stored before the restart because StartCameraCoreAsync reads it back
        // through ShowSize.
        Preferences.Default.Set(HeightKey, sizes[(sizes.IndexOf(ChosenHeight()) + 1) % sizes.Count]);
        ShowSize();
        try { await StartCameraAsync(); }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
    }

    async void Switch_Clicked(object? sender, EventArgs e)
    {
        // Ignored during a stop, a start, a recording or a shot, since switching rebuilds the
        // pipeline.
        if (_camera == null || _stopping != null || Starting || Recording || Shooting) return;
        var front = !IsFront(_camera);
        // Takes the first camera facing the other way that is not ultra-wide, and keeps the
        // current one if none matches.
        _camera = _cameras.FirstOrDefault(camera => IsFront(camera) == front && !IsUltraWide(camera)) ?? _camera;
        _zoom = 1;
        try { await StartCameraAsync(); }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
    }

    void Light_Clicked(object? sender, EventArgs e)
    {
        // Here the light state changes only the button color, through ApplyLight.
        _light = !_light;
        ApplyLight();
    }

    /// <summary>
    /// Each running update multiplies the stored base and then becomes the new base, so the scales
    /// compound. Starting from 1, two updates of 1.1 give 1.21, clamped to the zoom limits.
    /// Pinching is ignored during a shot.
    /// </summary>
    void Preview_Pinched(object? sender, PinchGestureUpdatedEventArgs e)
    {
        if (e.Status == GestureStatus.Started) _pinchStart = _zoom;
        else if (e.Status == GestureStatus.Running && !Shooting)
        {
            _zoom = _pinchStart = Math.Clamp(_pinchStart * e.Scale, _minZoom, _maxZoom);
            ApplyZoom();
        }
    }

    async void Lens_Clicked(double zoom)
    {
        try
        {
            _zoom = Math.Clamp(zoom, _minZoom, _maxZoom);
            ApplyZoom();
            await Task.CompletedTask;
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
    }

    void ShowLenses()
    {
        double[] steps = [.5, 1, 2];
        var sawTele = false;
        double reported = 1;
        slLenses.Children.Clear();
        _lenses.Clear();
        // A step below 1 is kept only when sawTele is set, and a step above reported is skipped.
        foreach (var zoom in steps.Distinct().Order())
        {
            if (zoom < 1 && !sawTele) continue;
            if (zoom > reported) continue;
            var lens = new Button { Style = (Style)Resources["Chip"], Padding = 0, WidthRequest = 40, FontSize = 12 };
            lens.Clicked += (_, _) => Lens_Clicked(zoom);
            slLenses.Children.Add(lens);
            _lenses.Add((zoom, lens));
        }
        // The zoom cap is the smaller of _lensScale * _maxFactor and five times the largest chip
        // zoom, but never less than _minZoom. With every factor at 1 this gives max(1, min(1, 5))
        // = 1.
        _maxZoom = Math.Max(_minZoom, Math.Min(_lensScale * _maxFactor, 5 * (_lenses.Count > 0 ? _lenses[^1].Zoom : 1)));
        _zoom = Math.Clamp(_zoom, _minZoom, _maxZoom);
        ShowZoom();
    }

    void ShowZoom()
    {
        // Highlights the last chip whose zoom is at most the current zoom plus 0.05, falling back
        // to the first chip. With chips 1 and 2 and a zoom of 1.97, chip 2 is highlighted and
        // shows 2.0.
        var highlight = _lenses.LastOrDefault(lens => lens.Zoom <= _zoom + .05, _lenses.FirstOrDefault());
        foreach (var (zoom, lens) in _lenses)
        {
            var selected = lens == highlight.Lens;
            lens.Text = string.Format(CultureInfo.CurrentCulture, AppResources.Camera_Zoom,
                selected ? Math.Round(_zoom, 1) : zoom);
            lens.TextColor = selected ? Accent : Colors.White;
        }
    }

    void ApplyZoom()
    {
        ShowZoom();
        _ = _zoom / _lensScale;
    }

    void ApplyLight()
    {
        // The light button turns the accent color while the light is on.
        btLight.BackgroundColor = _light ? Accent : Glass;
    }

    /// <summary>
    /// Converts the tap into a fraction of the video view's bounds, which may reach past the
    /// screen. With bounds starting at -25 and 450 wide, a tap at 200 gives (200 + 25) / 450 = 0.5.
    /// </summary>
    async void Preview_Tapped(object? sender, TappedEventArgs e)
    {
        var bounds = AbsoluteLayout.GetLayoutBounds(videoView);
        // The video fills its area, overflowing where the ratios differ.
        if (_source == null || Shooting || _camera is not { } camera || e.GetPosition(bvGestures) is not { } point
            || bounds.Width <= 0 || bounds.Height <= 0) return;
        var x = (point.X - bounds.X) / bounds.Width;
        var y = (point.Y - bounds.Y) / bounds.Height;
        // The point is stored and marked only when FocusAt accepts it.
        try { if (!FocusAt(x, y)) return; }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); return; }
        _focus = (camera, x, y);
        bdFocus.Stroke = Accent;
        // The marker is offset by half its size so that it centers on the tap.
        bdFocus.TranslationX = point.X - bdFocus.WidthRequest / 2;
        bdFocus.TranslationY = point.Y - bdFocus.HeightRequest / 2;
        bdFocus.IsVisible = true;

        // Keep the marker while the device is still moving the lens, then hide it;
        // the point keeps controlling focus a few seconds more and through a shot under way.
        var tap = ++_focusTaps;
        await Task.Delay(1000);
        if (tap == _focusTaps) bdFocus.IsVisible = false;
        // Five seconds after the tap in total, and only once any shot in progress has ended, focus
        // returns to automatic, provided no newer tap came and the camera has not changed.
        await Task.Delay(4000);
        while (Shooting) await Task.Delay(200);
        if (tap == _focusTaps && camera == _camera)
            try { _focus = null; ResetFocus(); }
            catch (Exception ex) { Telemetry.Error(ex, "camera"); }
    }

    /// <summary>Tells the camera to focus on a point of the frame; false when this
    /// device does not support it.</summary>
    bool FocusAt(double x, double y)
    {
        return false;
    }

    /// <summary>Back to automatic focus.</summary>
    void ResetFocus()
    {
    }

    /// <summary>The tapped point in the sensor frame, as the camera reports it.
    /// Up to rotation, the sensor frame never changes with the display, and the
    /// front camera's frame is mirrored.</summary>
    static (double X, double Y) ToSensor(double x, double y, int degrees, bool mirrored)
    {
        // Mirroring flips x before the rotation is applied.
        if (mirrored) x = 1 - x;
        // The angle is normalized into 0..359 first: -90 becomes 270, so (0.2, 0.3) maps to (0.7,
        // 0.2). Angles that are not multiples of 90 leave the point unchanged.
        return ((degrees % 360 + 360) % 360) switch
        {
            90 => (y, 1 - x),
            180 => (1 - x, 1 - y),
            270 => (1 - y, x),
            _ => (x, y),
        };
    }

    /// <summary>
    /// Any sender other than the video button selects photo mode.
    /// </summary>
    void Mode_Clicked(object? sender, EventArgs e) => SetMode(sender == btVideo);

    void Preview_SwipedLeft(object? sender, SwipedEventArgs e) => SetMode(true);

    void Preview_SwipedRight(object? sender, SwipedEventArgs e) => SetMode(false);

    /// <summary>
    /// The mode cannot change during a recording, and selecting the current mode does nothing.
    /// </summary>
    void SetMode(bool video)
    {
        if (Recording || _video == video) return;
        _video = video;
        ShowMode();
    }

    void ShowMode()
    {
        btPhoto.TextColor = _video ? Colors.White : Accent;
        btVideo.TextColor = _video ? Accent : Colors.White;
        // The microphone toggle appears only in video mode.
        btSound.IsVisible = _video;
        ShowShutter(false);
    }

    void ShowShutter(bool recording)
    {
        bdShutter.BackgroundColor = _video ? RecordRed : Colors.White;
        // While recording, the 62-unit circle (radius 31) becomes a 30-unit rounded square (radius
        // 6).
        bdShutter.WidthRequest = bdShutter.HeightRequest = recording ? 30 : 62;
        bdShutter.StrokeShape = new RoundRectangle { CornerRadius = recording ? 6 : 31 };
        SemanticProperties.SetDescription(btShutter, recording ? AppResources.Camera_StopRecording
            : (_video ? AppResources.Camera_Record : AppResources.Camera_TakePhoto));
    }

    void Sound_Clicked(object? sender, EventArgs e)
    {
        _sound = !_sound;
        // The toggle is persisted, so it applies to later sessions.
        Preferences.Default.Set(SoundKey, _sound);
        ShowSound();
    }

    void ShowSound()
    {
        btSound.ImageSource = _sound ? "microphone.png" : "microphone_off.png";
        SemanticProperties.SetDescription(btSound, _sound ? AppResources.Camera_SoundOn : AppResources.Camera_SoundOff);
    }

    /// <summary>
    /// Toggles recording. To stop, it finishes the file and restarts the camera without the
    /// recording branch. To start, it opens an encrypted writer and then restarts the camera, whose
    /// start reads _writer to add the recording branch.
    /// </summary>
    async Task RecordAsync()
    {
        if (_writer != null)
        {
            // The restart that follows brings photo capture back.
            await FinishRecordingAsync();
            // Photo capture is only enabled on a pipeline that does not record.
            await StartCameraAsync();
            return;
        }
        btShutter.IsEnabled = false;
        try
        {
            _microphone = null;
            // Audio is recorded only when sound is on and microphone permission is granted, using
            // the first audio source found.
            if (_sound && await Permissions.RequestAsync<Permissions.Microphone>() is PermissionStatus.Granted)
            {
                var microphones = await DeviceEnumerator.Shared.AudioSourcesAsync();
                _microphone = microphones.FirstOrDefault();
            }
            _hasAudio = _microphone != null;
            // The name is built from the local time and passed to the writer as the internal name.
            var internalName = $"VID_{DateTime.Now:yyyyMMdd_HHmmss}.mp4";
            // Cover-frame state is reset so that the first frame is due at once and the next ones
            // follow at one-second intervals.
            _frames.Clear();
            _recordedSize = null;
            _frameEvery = TimeSpan.FromSeconds(1);
            _nextFrame = TimeSpan.Zero;
            var destination = Path.Combine(_folder, MediaFileEncryptor.CreateFileName());
            Written.Add(destination);
            _recordingPath = destination;
            _writer = await EncryptedMediaWriter.CreateAsync(destination, internalName, _password);
            // _writer and _stopping are checked again because a stop may have run during the
            // awaited start.
            if (await StartCameraAsync() && _writer != null && _stopping == null)
            {
                _recorded.Restart();
                SetRecording(true);
                // The 500 ms timer updates the clock and grabs cover frames until RecordingTick
                // returns false.
                Dispatcher.StartTimer(TimeSpan.FromMilliseconds(500), RecordingTick);
                return;
            }
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
        // On any failure, the opened writer is discarded and the camera restarts without
        // recording.
        if (_writer is { } open)
            await (_finishing = DiscardRecordingAsync(open));
        // If that restart also fails, the shutter is enabled only when a pipeline is still running
        // and nothing is starting or stopping.
        if (!await StartCameraAsync()) btShutter.IsEnabled = _pipeline != null && _stopping == null && !Starting;
    }

    /// <summary>
    /// Returning false stops the timer, which happens once the writer is gone or the free limit is
    /// reached.
    /// </summary>
    bool RecordingTick()
    {
        if (_writer == null) return false;
        var elapsed = _recorded.Elapsed;
        lbTime.Text = FormatTime(elapsed);
        // Users without Pro are stopped once the elapsed time reaches the free limit.
        if (!Purchases.IsPro && elapsed >= Purchases.FreeLimit)
        {
            StopAtFreeLimit();
            return false;
        }
        // A frame is grabbed only when one is due, no grab is in flight and a grabber exists. The
        // next due time is set before the grab starts.
        if (elapsed >= _nextFrame && _framing.IsCompleted && _grabber is { } grabber)
        {
            _nextFrame = elapsed + _frameEvery;
            // Encoding runs on the thread pool and the bitmap's pixels are erased afterwards. The
            // continuation runs on the timer's UI context, where _frames is touched.
            _framing = Task.Run<byte[]?>(() =>
            {
                using var bitmap = grabber.GetLastFrameAsSKBitmap();
                if (bitmap == null) return null;
                _recordedSize = string.Format(CultureInfo.CurrentCulture, AppResources.Camera_FrameSize, bitmap.Width, bitmap.Height);
                var jpeg = MediaProbe.Encode(bitmap, SKEncodedOrigin.TopLeft);
                bitmap.Erase(SKColor.Empty);
                return jpeg;
            }).ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully && task.Result is { } jpeg)
                {
                    // If the recording ended before the JPEG arrived, the JPEG is zeroed instead
                    // of kept.
                    if (_writer != null) AddFrame(jpeg);
                    else Array.Clear(jpeg);
                    return;
                }
                // A failed or empty grab resets the due time, so the next tick tries again.
                if (_writer != null) _nextFrame = TimeSpan.Zero;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        return true;
    }

    /// <summary>
    /// Finishes the recording, restarts the camera and, unless the page is stopping, offers Pro
    /// with a message that depends on whether the file was saved.
    /// </summary>
    async void StopAtFreeLimit()
    {
        try
        {
            Telemetry.Track("trial_limit_hit", ("where", "camera"));
            // The finish task is stored in _finishing so that Recording stays true and
            // StopCoreAsync can await it.
            var finishing = FinishRecordingCoreAsync(_writer!);
            _finishing = finishing;
            var saved = await finishing;
            await StartCameraAsync();
            if (_stopping == null && await DisplayAlertAsync(AppResources.Purchase_Title,
                    saved ? AppResources.Camera_FreeStopped : AppResources.Camera_FreeLimit,
                    AppResources.Purchase_Buy, AppResources.Journal_Ok))
                await ProPage.ShowAsync(this);
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
    }

    /// <summary>Keeps a frame to be a cover of the video; once all kept ones are
    /// taken, drops every second one and takes frames half as often.</summary>
    void AddFrame(byte[] jpeg)
    {
        // Example: twelve frames taken at 0 to 11 s; i runs 11, 9, 7, 5, 3, 1, leaving frames from
        // 0, 2, 4, 6, 8 and 10 s, and the interval grows from 1 s to 2 s. Index 0 is never
        // removed.
        _frames.Add(jpeg);
        if (_frames.Count == KeptFrames)
        {
            for (var i = _frames.Count - 1; i > 0; i -= 2)
            {
                Array.Clear(_frames[i]);
                _frames.RemoveAt(i);
            }
            _frameEvery *= 2;
        }
    }

    /// <summary>
    /// Example: 65 s gives "01:05" and 3725 s gives "1:02:05".
    /// </summary>
    static string FormatTime(TimeSpan time) =>
        time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Non-null exactly while a recording is running; its presence decides whether a new pipeline
    /// gets a recording branch.
    /// </summary>
    EncryptedMediaWriter? _writer;
    string? _recordingPath;

    /// <summary>
    /// With no open writer, returns the current finish task, so callers still wait for a finish
    /// already under way.
    /// </summary>
    Task FinishRecordingAsync() =>
        _writer is { } open ? _finishing = FinishRecordingCoreAsync(open) : _finishing;

    /// <summary>
    /// _writer is cleared first, which ends the tick timer and leaves Recording tied to _finishing.
    /// Duration and frames are snapshotted before the pipeline stops, and the pipeline is stopped
    /// before CompleteAsync so that the muxer has finished writing.
    /// </summary>
    async Task<bool> FinishRecordingCoreAsync(EncryptedMediaWriter writer)
    {
        _writer = null;
        var path = _recordingPath;
        var duration = _recorded.Elapsed;
        _recorded.Reset();
        var all = _frames.ToArray();
        _frames.Clear();
        var count = Math.Min(CardFrames, all.Length);
        // Evenly spaced covers: twelve frames give indices 0, 2, 4, 6, 8 and 10, and nine frames
        // give 0, 1, 3, 4, 6 and 7. With no frames, count is 0 and the range is empty, so nothing
        // is divided.
        var frames = Enumerable.Range(0, count).Select(i => all[i * all.Length / count]).ToArray();
        var hasAudio = _hasAudio;
        var size = _recordedSize ?? SizeName(ChosenHeight());
        Log($"finishing a recording of {duration}");
        try
        {
            await StopPipelineAsync();
            Log("recording pipeline stopped");
            var saved = await writer.CompleteAsync(
                new MediaDetails(duration, frames, hasAudio, true) { StartFrame = all.FirstOrDefault() });
            if (saved)
            {
                Log("recording saved");
                // The thumbnail is copied because the finally block zeroes every frame array.
                if (path != null) ShowLast(path, frames.Length != 0 ? [.. frames[0]] : null);
                Telemetry.Track("camera_recorded", ("type", "video"));
                ShowToast(string.Format(CultureInfo.CurrentCulture, AppResources.Camera_VideoSaved, size));
            }
            return saved;
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "camera");
            Log("recording failed: " + ex.Message);
            // The writer is disposed only on failure.
            writer.Dispose();
            ShowStatus(ex.Message);
            return false;
        }
        finally
        {
            // All snapshotted frames are zeroed and the UI leaves recording mode, whatever the
            // outcome.
            foreach (var jpeg in all) Array.Clear(jpeg);
            SetRecording(false);
        }
    }

    /// <summary>Drops a recording whose pipeline did not start.</summary>
    async Task DiscardRecordingAsync(EncryptedMediaWriter writer)
    {
        // _writer is cleared before stopping so that no tick or restart treats the recording as
        // still running.
        _writer = null;
        try { await StopPipelineAsync(); }
        finally
        {
            writer.Dispose();
            foreach (var jpeg in _frames) Array.Clear(jpeg);
            _frames.Clear();
        }
    }

    void SetRecording(bool recording)
    {
        pnTime.IsVisible = recording;
        lbTime.Text = FormatTime(TimeSpan.Zero);
        ShowShutter(recording);
        UpdateButtons();
    }

    /// <summary>
    /// Video mode toggles recording. Photo mode needs a running source, and each save is chained
    /// onto _saving so that a stop waits for every pending photo.
    /// </summary>
    async void Shutter_Clicked(object? sender, EventArgs e)
    {
        if (_video) { try { await RecordAsync(); } catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); } return; }
        if (_stopping != null || _source is not { } source) return;
        btShutter.IsEnabled = false;
        Capturing(true);
        _saving = Task.WhenAll(_saving, SaveAsync(source));
    }

    /// <summary>
    /// Prefers the camera's own still and falls back to the last preview frame. Encryption runs off
    /// the UI thread, and the image bytes are zeroed afterwards.
    /// </summary>
    async Task SaveAsync(SystemVideoSourceBlock source)
    {
        try
        {
            var internalName = $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
            var still = await source.TakePhotoAsync(FlashMode.Disabled);
            // Some cameras return a still no decoder can read; the last preview
            // frame stands in for it.
            if (still != null && !Readable(still))
            {
                Telemetry.Error("camera_still_unreadable");
                Array.Clear(still);
                still = null;
            }
            // The preview frame is used only if this source is still the current one, meaning the
            // pipeline was not rebuilt during the shot.
            var frame = still == null && _source == source ? _grabber?.GetLastFrameAsSKBitmap() : null;
            if (still == null && frame == null)
                throw new InvalidOperationException(AppResources.Camera_PhotoFailed);
            var destination = Path.Combine(_folder, MediaFileEncryptor.CreateFileName());
            Written.Add(destination);
            byte[]? shown = null;
            await Task.Run(async () =>
            {
                // For a fallback frame, the stream starts empty with the bitmap's byte count as
                // its capacity and receives the encoded JPEG.
                using var jpeg = still != null ? new MemoryStream(still) : new MemoryStream(frame?.ByteCount ?? 0);
                byte[]? thumbnail = null;
                try
                {
                    if (frame != null)
                    {
                        using (var wstream = new SKManagedWStream(jpeg))
                            if (!frame.Encode(wstream, SKEncodedImageFormat.Jpeg, JpegQuality))
                                throw new InvalidOperationException(AppResources.Camera_PhotoFailed);
                        thumbnail = MediaProbe.Encode(frame, SKEncodedOrigin.TopLeft);
                    }
                    else
                        thumbnail = Thumbnail(still!);
                    var details = new MediaDetails(TimeSpan.Zero, thumbnail == null ? [] : [thumbnail], false, false);
                    jpeg.Position = 0;
                    await MediaFileEncryptor.EncryptAsync(jpeg, internalName, destination, _password, details);
                    // The thumbnail is copied for display because the finally block zeroes the
                    // original.
                    shown = thumbnail == null ? null : [.. thumbnail];
                }
                finally
                {
                    // When a still exists, its array backs the stream; otherwise the stream's own
                    // buffer holds the encoded frame.
                    Array.Clear(still ?? jpeg.GetBuffer());
                    if (thumbnail != null) Array.Clear(thumbnail);
                    frame?.Erase(SKColor.Empty);
                    frame?.Dispose();
                }
            });
            ShowLast(destination, shown);
            ShowToast(AppResources.Camera_PhotoSaved);
            Telemetry.Track("camera_recorded", ("type", "photo"));
        }
        catch (Exception ex) { Telemetry.Error(ex, "camera"); ShowStatus(ex.Message); }
        finally
        {
            Capturing(false);
            // The shutter comes back only if a pipeline is running and nothing is starting or
            // stopping.
            btShutter.IsEnabled = _pipeline != null && _stopping == null && !Starting;
        }
    }

    void Capturing(bool on)
    {
        _capturing = on;
        // The lens chips are locked while a shot is being taken.
        slLenses.IsEnabled = !on;
        UpdateButtons();
    }

    /// <summary>A shot, the record button and the camera switch all reconfigure the
    /// one pipeline, so none may start while another is under way.</summary>
    void UpdateButtons()
    {
        btSwitch.IsEnabled = btSize.IsEnabled = !Recording && !Starting && !_capturing && _stopping == null;
        btPhoto.IsEnabled = btVideo.IsEnabled = btSound.IsEnabled = !Recording;
        // The gallery shortcut is locked while recording or shooting, since opening it closes the
        // page.
        btLast.IsEnabled = !Recording && !_capturing;
    }

    void ShowLast(string path, byte[]? thumbnail)
    {
        var old = _lastThumbnail;
        _last = path;
        _lastThumbnail = thumbnail;
        // The stream factory reads the held array each time the image loads, so the old array is
        // cleared only after the source has been replaced.
        btLast.Source = thumbnail == null ? null : ImageSource.FromStream(() => new MemoryStream(thumbnail));
        btLast.IsVisible = true;
        if (old != null) Array.Clear(old);
    }

    void ForgetLast()
    {
        btLast.Source = null;
        // The cached thumbnail bytes are zeroed and the button image is removed.
        if (_lastThumbnail != null) Array.Clear(_lastThumbnail);
    }

    async void Last_Clicked(object? sender, EventArgs e)
    {
        // Open is set at most once and only when no stop has begun; the page then closes and the
        // caller opens the file.
        if (_last != null && Open == null && _stopping == null)
        {
            Open = _last;
            await CloseAsync();
        }
    }

    static bool Readable(byte[] still)
    {
        // SKCodec.Create returns null when the bytes are not in a format it recognizes.
        using var codec = SKCodec.Create(new MemoryStream(still, writable: false));
        return codec != null;
    }

    static byte[]? Thumbnail(byte[] still)
    {
        using var codec = SKCodec.Create(new MemoryStream(still, writable: false));
        return codec == null ? null : MediaProbe.Thumbnail(codec);
    }

    /// <summary>
    /// The label hides after two seconds unless a newer message has been shown in the meantime.
    /// </summary>
    async void ShowToast(string text)
    {
        ShowStatus(text);
        var message = _message;
        await Task.Delay(TimeSpan.FromSeconds(2));
        if (message == _message) lbStatus.IsVisible = false;
    }

    void ShowStatus(string text)
    {
        _message++;
        lbStatus.Text = text;
        lbStatus.IsVisible = true;
    }

    static void Log(string text) => Console.WriteLine("[Ixvalio camera] " + text);
}

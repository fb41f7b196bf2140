using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using VisioForge.Core;
using VisioForge.Core.MediaBlocks;
using VisioForge.Core.MediaBlocks.AudioRendering;
using VisioForge.Core.MediaBlocks.AudioProcessing;
using VisioForge.Core.MediaBlocks.AudioVisualizers;
using VisioForge.Core.MediaBlocks.Sources;
using VisioForge.Core.MediaBlocks.Special;
using VisioForge.Core.MediaBlocks.VideoRendering;
using VisioForge.Core.Types.Events;
using VisioForge.Core.Types.X.Special;
using Ixvalio.MediaEncryptor.Core;
using SkiaSharp;
using MauiColor = Microsoft.Maui.Graphics.Color;

namespace Ixvalio.MediaEncryptor;

public partial class PlayerPage : ContentPage
{
	private static readonly double[] Speeds = { 0.25, 0.5, 0.75, 1, 1.25, 1.5, 2 };

	private string _path;
	private readonly LibraryPassword _password;
	private MediaInfo _info;
	private readonly IReadOnlyList<LibraryItem> _files;
	private int _index;
	private readonly bool _inLibrary;
	private bool _switching;
	private bool _nextPending;
	private volatile int _moves;
	private readonly Dictionary<string, Task<byte[]>> _preloads;
	private readonly System.Timers.Timer _tmPosition = new System.Timers.Timer(500);
	private MediaBlocksPipeline _pipeline;
	private AudioRendererBlock _audio;
	private VideoRendererBlock _video;
	private ShownFrame _onScreen;
	private bool _stepping;
	private EncryptedMediaStream _stream;
	private bool _isTimerUpdate;
	private bool _paused;
	private bool _started;
	private bool _closing;
	private bool _fullScreen;
	private bool _muted;
	private bool _silenced;
	private readonly bool _phone = DeviceInfo.Idiom == DeviceIdiom.Phone;
	private int _notes;
	private readonly TimeSpan _seekStep;
	private volatile bool _failed;
	private long _since = Environment.TickCount64;
	private long _moved;
	private TimeSpan _lastPosition;
	private double _rate = 1;
	private double _appliedRate = 1;
	private Task _rateChange;
	private Task _stopping;
	private Task _starting;
	private bool _ended;
	private readonly TaskCompletionSource _closed = new();
	private readonly TaskCompletionSource _gone = new();
	private Task _snapshot;

	public int Move { get; private set; }

	/// <summary>
	/// Whether a snapshot was saved next to the file during this playback.
	/// </summary>
	public bool SavedFrames { get; private set; }

	/// <summary>
	/// Covers taken during this playback, by encrypted file path.
	/// </summary>
	public Dictionary<string, byte[]> Covers { get; } = new();

	/// <summary>
	/// The index of the file now playing; moving to a neighbouring file
	/// of the same kind reuses this page.
	/// </summary>
	public int Index
	{
		get { return _index; }
	}

	/// <summary>
	/// Whether the page is closing.
	/// </summary>
	internal bool IsClosing
	{
		get { return _closing; }
	}

	public Task Closed
	{
		get { return _closed.Task; }
	}

	public event EventHandler Moving;

	internal bool KeepsAwake
	{
		get { return Environment.TickCount64 - Math.Max(_since, _moved) < 60000L; }
	}

	private bool HasPicture
	{
		get { return _info.Kind == MediaKind.Video && _info.HasVideo; }
	}

	public PlayerPage(IReadOnlyList<LibraryItem> files, int index, LibraryPassword password, bool inLibrary = true, Dictionary<string, Task<byte[]>> preloads = null)
	{
		InitializeComponent();
		gdControls.SizeChanged += (_, _) => Dispatcher.Dispatch(PlaceTools);
		pnTransport.MeasureInvalidated += (_, _) => Dispatcher.Dispatch(PlaceTools);
		pnTools.MeasureInvalidated += (_, _) => Dispatcher.Dispatch(PlaceTools);

		if (DeviceInfo.Platform == DevicePlatform.MacCatalyst || DeviceInfo.Platform == DevicePlatform.iOS)
		{
			foreach (Slider slider in new[] { slSeeking, slVolume })
			{
				var tap = new TapGestureRecognizer();
				tap.Tapped += Slider_Tapped;
				slider.GestureRecognizers.Add(tap);
			}
		}

		_files = files;
		_index = index;
		_preloads = preloads;
		_inLibrary = inLibrary;
		_path = files[index].Path;
		_password = password;
		MediaInfo info = _info = files[index].Info;
		bool hasPrevious = index > 0;
		bool hasNext = index < files.Count - 1;

		lbName.Text = info.OriginalFileName;
		bool audio = !HasPicture;
		videoView.IsVisible = !audio;
		pnAudio.IsVisible = audio;
		if (!audio)
		{
			byte[] start = info.StartFrame;
			if (start != null)
			{
				imStart.Source = ImageSource.FromStream(() => new MemoryStream(start));
				imStart.IsVisible = true;
			}
		}

		_tmPosition.Elapsed += tmPosition_Elapsed;
		slVolume.IsVisible = btMute.IsVisible = info.HasAudio;
		btPrevFrame.IsVisible = btNextFrame.IsVisible = !audio;
		bool frames = !audio && inLibrary && DeviceInfo.Platform != DevicePlatform.Android && DeviceInfo.Platform != DevicePlatform.iOS;
		btSnapshot.IsVisible = btCover.IsVisible = frames;
		btSpeed.Text = SpeedText(_rate);
		btPrevFile.IsVisible = btNextFile.IsVisible = (hasPrevious || hasNext) && !_phone;
		btPrevFile.IsEnabled = hasPrevious;
		btNextFile.IsEnabled = hasNext;
		if (_phone)
		{
			LayOutForPhone(audio);
		}

		int seconds = AppSettings.SeekSeconds;
		_seekStep = TimeSpan.FromSeconds(seconds);
		btSeekBack.Source = $"rewind_backward_{seconds}.png";
		btSeekForward.Source = $"rewind_forward_{seconds}.png";

		KeyBindings.SetTip(btPrevFile, AppResources.Player_PreviousFile, new[] { KeyAction.PreviousFile });
		KeyBindings.SetTip(btNextFile, AppResources.Player_NextFile, new[] { KeyAction.NextFile });
		KeyBindings.SetTip(btPrevFrame, AppResources.Player_PrevFrame, new[] { KeyAction.PreviousFrame });
		KeyBindings.SetTip(btNextFrame, AppResources.Player_NextFrame, new[] { KeyAction.NextFrame });
		KeyBindings.SetTip(btSeekBack, string.Format(CultureInfo.CurrentCulture, AppResources.Player_SeekBack, seconds), new[] { KeyAction.SeekBack });
		KeyBindings.SetTip(btSeekForward, string.Format(CultureInfo.CurrentCulture, AppResources.Player_SeekForward, seconds), new[] { KeyAction.SeekForward });
		KeyBindings.SetTip(btSpeed, AppResources.Player_Speed, new[] { KeyAction.Slower, KeyAction.Faster });
		KeyBindings.SetTip(btSnapshot, AppResources.Player_Snapshot, new[] { KeyAction.Snapshot });
		KeyBindings.SetTip(btCover, AppResources.Player_Cover, new[] { KeyAction.Cover });
		KeyBindings.SetTip(btMute, AppResources.Player_Mute, new[] { KeyAction.Mute });
		KeyBindings.SetTip(btFullScreen, AppResources.Player_FullScreen, new[] { KeyAction.FullScreen });
		ShowPaused(false);
		btFullScreen.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI && !audio;

		PageKeys.OnEscape(this, () =>
		{
			if (_fullScreen)
			{
				SetFullScreen(false);
				return;
			}
			Back_Clicked(this, EventArgs.Empty);
		});
		PageKeys.OnKey(this, KeyAction.PlayPause, () => Pause_Clicked(this, EventArgs.Empty));
		PageKeys.OnKey(this, KeyAction.SeekBack, () => SeekBack_Clicked(this, EventArgs.Empty));
		PageKeys.OnKey(this, KeyAction.SeekForward, () => SeekForward_Clicked(this, EventArgs.Empty));
		PageKeys.OnKey(this, KeyAction.PreviousFile, () => MoveTo(-1));
		PageKeys.OnKey(this, KeyAction.NextFile, () => MoveTo(1));
		PageKeys.OnKey(this, KeyAction.VolumeUp, () => slVolume.Value = Math.Min(1, slVolume.Value + 0.1));
		PageKeys.OnKey(this, KeyAction.VolumeDown, () => slVolume.Value = Math.Max(0, slVolume.Value - 0.1));
		PageKeys.OnKey(this, KeyAction.Mute, () => Mute_Clicked(this, EventArgs.Empty));
		PageKeys.OnKey(this, KeyAction.Slower, () => StepSpeed(-1));
		PageKeys.OnKey(this, KeyAction.Faster, () => StepSpeed(1));
		PageKeys.OnKey(this, KeyAction.Boss, () => AppLock.Boss(Window));
		PageKeys.OnKey(this, KeyAction.FullScreen, () =>
		{
			if (btFullScreen.IsVisible)
			{
				SetFullScreen(!_fullScreen);
			}
		});
		if (!audio)
		{
			PageKeys.OnKey(this, KeyAction.PreviousFrame, () => PrevFrame_Clicked(this, EventArgs.Empty));
			PageKeys.OnKey(this, KeyAction.NextFrame, () => NextFrame_Clicked(this, EventArgs.Empty));
			if (frames)
			{
				PageKeys.OnKey(this, KeyAction.Snapshot, () => Snapshot_Clicked(this, EventArgs.Empty));
				PageKeys.OnKey(this, KeyAction.Cover, () => Cover_Clicked(this, EventArgs.Empty));
			}
		}
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		if (_started)
		{
			return;
		}
		if (Content.TranslationX != 0)
		{
			_ = Content.TranslateToAsync(0, 0, 160, Easing.CubicOut);
		}
		_started = true;
		if (_stopping != null)
		{
			return;
		}

		try
		{
			Task start = _starting = StartAsync();
			if (await Task.WhenAny(start, Task.Delay(500)) != start)
			{
				aiLoading.IsVisible = aiLoading.IsRunning = true;
			}
			await start;
			if (_stopping == null && !_switching)
			{
				if (!_failed)
				{
					Telemetry.Track("file_played", ("type", _info.Kind.ToString().ToLowerInvariant()));
				}
				if (_preloads != null)
				{
					PhotoPage.Preload(_preloads, _files, _index, _password);
				}
			}
		}
		catch (Exception x)
		{
			Telemetry.Error(x, "playback");
			ShowError(LibraryCard.Describe(x));
			await StopAsync();
		}
		finally
		{
			if (!_switching)
			{
				aiLoading.IsVisible = aiLoading.IsRunning = false;
			}
		}
	}

	private async Task StartAsync()
	{
		bool video = HasPicture;
		int moves = _moves;
		EncryptedMediaStream stream = _stream = await Task.Run(() => new EncryptedMediaStream(_path, _password));
		await VisioForgeX.InitSDKAsync();
		MediaBlocksPipeline pipeline = _pipeline = new MediaBlocksPipeline();

		int reported = 0;
		pipeline.OnError += (_, args) =>
		{
			if (pipeline != _pipeline)
			{
				return;
			}
			if (Interlocked.Exchange(ref reported, 1) == 0)
			{
				Console.WriteLine("[Ixvalio player] " + args.Message);
				Telemetry.Error("playback");
			}
			if (moves != _moves)
			{
				return;
			}
			_failed = true;
			MainThread.BeginInvokeOnMainThread(() =>
			{
				if (pipeline == _pipeline && moves == _moves)
				{
					ShowError(stream.IsCutShort ? AppResources.Library_Damaged : AppResources.Player_CannotPlay);
				}
			});
		};
		pipeline.OnStop += (_, _) =>
		{
			MainThread.BeginInvokeOnMainThread(() =>
			{
				if (pipeline != _pipeline || moves != _moves)
				{
					return;
				}
				btPause.IsEnabled = btSeekBack.IsEnabled = btSeekForward.IsEnabled = btPrevFrame.IsEnabled = btNextFrame.IsEnabled = btSpeed.IsEnabled = btSnapshot.IsEnabled = btCover.IsEnabled = false;
				if (_stopping == null && stream.IsCutShort)
				{
					_failed = true;
					_tmPosition.Stop();
					slSeeking.IsEnabled = false;
					ShowError(AppResources.Library_Damaged);
				}
				if (!_failed && _stopping == null)
				{
					_ended = true;
					_tmPosition.Stop();
					imStart.IsVisible = false;
					slSeeking.IsEnabled = false;
					lbPosition.Text = lbDuration.Text;
					ShowPaused(true);
					btPause.IsEnabled = true;
				}
				if (AppSettings.AutoNext && !_failed && _stopping == null && !_silenced)
				{
					_nextPending = _switching;
					MoveTo(1);
				}
			});
		};

		var decoder = new DecodeBinBlock(video, _info.HasAudio, false);
		pipeline.Connect(new StreamSourceBlock(stream).Output, decoder.Input);
		if (video)
		{
			_video = new VideoRendererBlock(pipeline, videoView.GetVideoView());
			pipeline.Connect(decoder.VideoOutput, _video.Input);
		}
		if (_info.HasAudio)
		{
			MediaBlockPad output = decoder.AudioOutput;
			if (ScaleTempoBlock.IsAvailable())
			{
				var tempo = new ScaleTempoBlock();
				pipeline.Connect(output, tempo.Input);
				output = tempo.Output;
			}
			_audio = new AudioRendererBlock { Volume = slVolume.Value, Mute = _muted || _silenced };
			if (!video && SpectrascopeBlock.IsAvailable())
			{
				pnAudio.IsVisible = false;
				videoView.IsVisible = true;
				btFullScreen.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;
				var tee = new TeeBlock(2, MediaBlockPadMediaType.Audio, null);
				var converter = new AudioConverterBlock();
				var spectrum = new SpectrascopeBlock();
				pipeline.Connect(output, tee.Input);
				pipeline.Connect(tee.Outputs[0], _audio.Input);
				pipeline.Connect(tee.Outputs[1], converter.Input);
				pipeline.Connect(converter.Output, spectrum.Input);
				pipeline.Connect(spectrum.Output, new VideoRendererBlock(pipeline, videoView.GetVideoView()).Input);
			}
			else
			{
				pipeline.Connect(output, _audio.Input);
			}
		}

		await SdkLicense.ApplyAsync(pipeline);
		await pipeline.StartAsync(false);
		if (_video != null)
		{
			_onScreen = new ShownFrame();
			_onScreen.Watch(_video.Input);
		}
		if (_rate != 1)
		{
			if (await pipeline.Rate_SetAsync(_rate))
			{
				_appliedRate = _rate;
			}
			else
			{
				_rate = _appliedRate;
				btSpeed.Text = SpeedText(_appliedRate);
			}
		}
		slSeeking.Maximum = Math.Max(1, (await pipeline.DurationAsync()).TotalMilliseconds);
		slSeeking.IsEnabled = btPause.IsEnabled = btSeekBack.IsEnabled = btSeekForward.IsEnabled = btPrevFrame.IsEnabled = btNextFrame.IsEnabled = btSpeed.IsEnabled = btSnapshot.IsEnabled = btCover.IsEnabled = true;
		_tmPosition.Start();
	}

	public Task StopAsync()
	{
		return _stopping ??= StopCoreAsync();
	}

	private async Task StopCoreAsync()
	{
		SetFullScreen(false);
		await (_snapshot ?? Task.CompletedTask);
		await Task.WhenAny(_rateChange ?? Task.CompletedTask);
		await Task.WhenAny(_starting ?? Task.CompletedTask);
		_tmPosition.Stop();
		_audio = null;
		_video = null;
		_onScreen = null;
		MediaBlocksPipeline pipeline = _pipeline;
		_pipeline = null;
		if (pipeline != null)
		{
			await pipeline.StopAsync(true);
			await pipeline.DisposeAsync();
		}
		_stream?.Dispose();
		_stream = null;
	}

	private async void Back_Clicked(object sender, EventArgs e)
	{
		if (_closing)
		{
			return;
		}
		_closing = true;
		Task slide = Move != 0 ? Content.TranslateToAsync(-Move * Width, 0, 120, Easing.CubicIn) : Task.CompletedTask;
		await StopAsync();
		await slide;
		if (Navigation.ModalStack.LastOrDefault() != this)
		{
			_gone.TrySetResult();
			return;
		}
		Moving?.Invoke(this, EventArgs.Empty);
		await Navigation.PopModalAsync(Move == 0);
		_closed.TrySetResult();
	}

	private async void MoveTo(int step)
	{
		int target = _index + step;
		if (_closing || _switching || target < 0 || target >= _files.Count)
		{
			return;
		}
		_since = Environment.TickCount64;

		MediaInfo info = _files[target].Info;
		if (_stopping != null || info == null || info.Kind == MediaKind.Photo || info.IsExpired
			|| (info.Kind == MediaKind.Video && info.HasVideo) != HasPicture
			|| (info.ExpiresAt == null) != _inLibrary)
		{
			Move = step;
			Back_Clicked(this, EventArgs.Empty);
			return;
		}

		_switching = true;
		_moves++;
		slSeeking.IsEnabled = btPause.IsEnabled = btSeekBack.IsEnabled = btSeekForward.IsEnabled = btPrevFrame.IsEnabled = btNextFrame.IsEnabled = btSpeed.IsEnabled = btSnapshot.IsEnabled = btCover.IsEnabled = false;

		Task slide = Task.CompletedTask;
		if (HasPicture)
		{
			byte[] start = info.StartFrame;
			imStart.Source = start != null ? ImageSource.FromStream(() => new MemoryStream(start)) : null;
			imStart.TranslationX = step * Width;
			imStart.IsVisible = true;
			slide = imStart.TranslateToAsync(0, 0, 200, Easing.CubicOut);
		}

		try
		{
			Task previous = _starting;
			Task<bool> switching = SwitchAsync(previous, target, info);
			_starting = switching;
			await slide;
			if (await Task.WhenAny(switching, Task.Delay(500)) != switching)
			{
				aiLoading.IsVisible = aiLoading.IsRunning = true;
			}
			if (await switching && !_closing && _stopping == null)
			{
				if (_preloads != null)
				{
					PhotoPage.Preload(_preloads, _files, _index, _password);
				}
				if (!_failed)
				{
					Telemetry.Track("file_played", ("type", info.Kind.ToString().ToLowerInvariant()));
				}
				if (!_ended)
				{
					ShowPaused(false);
				}
			}
		}
		catch (Exception x)
		{
			Telemetry.Error(x, "playback");
			ShowError(LibraryCard.Describe(x));
			await StopAsync();
		}
		finally
		{
			aiLoading.IsVisible = aiLoading.IsRunning = false;
			_switching = false;
		}

		if (_nextPending)
		{
			_nextPending = false;
			if (_ended && !_failed && !_silenced && !_closing && _stopping == null)
			{
				MoveTo(1);
			}
		}
	}

	private async Task<bool> SwitchAsync(Task previous, int index, MediaInfo info)
	{
		await Task.WhenAny(previous ?? Task.CompletedTask);
		if (previous != null && !previous.IsCompletedSuccessfully)
		{
			imStart.IsVisible = false;
			return false;
		}
		slSeeking.IsEnabled = btPause.IsEnabled = btSeekBack.IsEnabled = btSeekForward.IsEnabled = btPrevFrame.IsEnabled = btNextFrame.IsEnabled = btSpeed.IsEnabled = btSnapshot.IsEnabled = btCover.IsEnabled = false;
		await RestartAsync(() =>
		{
			_index = index;
			_path = _files[index].Path;
			_info = info;
			ShowFile();
		});
		if (_index != index)
		{
			imStart.IsVisible = false;
			return false;
		}
		return true;
	}

	private void ShowFile()
	{
		_notes++;
		lbNote.IsVisible = false;
		lbName.IsVisible = true;
		lbName.Text = _info.OriginalFileName;
		btMute.IsVisible = _info.HasAudio;
		slVolume.IsVisible = _info.HasAudio && !_phone;
		btPrevFile.IsEnabled = _index > 0;
		btNextFile.IsEnabled = _index < _files.Count - 1;
		_ended = _failed = false;
		_lastPosition = TimeSpan.Zero;
		_isTimerUpdate = true;
		slSeeking.Value = 0;
		_isTimerUpdate = false;
		lbPosition.Text = lbDuration.Text = LibraryCard.FormatDuration(TimeSpan.Zero);
	}

	private void PrevFile_Clicked(object sender, EventArgs e)
	{
		MoveTo(-1);
	}

	private void NextFile_Clicked(object sender, EventArgs e)
	{
		MoveTo(1);
	}

	internal Task CloseAsync()
	{
		Back_Clicked(this, EventArgs.Empty);
		return Task.WhenAny(Closed, _gone.Task);
	}

	internal void LeaveFullScreen()
	{
		SetFullScreen(false);
	}

	internal void Silence()
	{
		_silenced = true;
		if (_audio != null)
		{
			_audio.Mute = true;
		}
	}

	private void Unsilence()
	{
		_silenced = false;
		if (_audio != null)
		{
			_audio.Mute = _muted;
		}
	}

	internal async Task PauseAsync()
	{
		try
		{
			if (!_paused && btPause.IsEnabled && !_closing && _stopping == null)
			{
				MediaBlocksPipeline pipeline = _pipeline;
				if (pipeline != null)
				{
					await pipeline.PauseAsync();
					ShowPaused(true);
				}
			}
		}
		catch (Exception)
		{
		}
	}

	protected override bool OnBackButtonPressed()
	{
		Back_Clicked(this, EventArgs.Empty);
		return true;
	}

	private async void Pause_Clicked(object sender, EventArgs e)
	{
		if (_pipeline == null || !btPause.IsEnabled || _closing || _stopping != null || _switching)
		{
			return;
		}
		if (_ended)
		{
			await ReplayAsync();
			return;
		}
		bool resume = _paused;
		try
		{
			if (resume)
			{
				Unsilence();
				await _pipeline.ResumeAsync();
			}
			else
			{
				await _pipeline.PauseAsync();
			}
			ShowPaused(!resume);
		}
		catch (Exception)
		{
		}
	}

	private async Task ReplayAsync()
	{
		_ended = false;
		btPause.IsEnabled = false;
		Unsilence();
		try
		{
			_starting = RestartAsync();
			await _starting;
			if (!_closing && _stopping == null)
			{
				ShowPaused(false);
			}
		}
		catch (Exception x)
		{
			Telemetry.Error(x, "playback");
			ShowError(LibraryCard.Describe(x));
			await StopAsync();
		}
	}

	private async Task RestartAsync(Action next = null)
	{
		await Task.WhenAny(_rateChange ?? Task.CompletedTask);
		await Task.WhenAny(_snapshot ?? Task.CompletedTask);
		_appliedRate = 1;
		btSpeed.Text = SpeedText(_rate);
		MediaBlocksPipeline pipeline = _pipeline;
		_pipeline = null;
		_audio = null;
		_video = null;
		_onScreen = null;
		if (pipeline != null)
		{
			await pipeline.StopAsync(true);
			await pipeline.DisposeAsync();
		}
		_stream?.Dispose();
		_stream = null;
		if (_closing || _stopping != null)
		{
			return;
		}
		next?.Invoke();
		await StartAsync();
	}

	private void ShowPaused(bool paused)
	{
		_paused = paused;
		if (_phone && HasPicture)
		{
			btPrevFrame.IsVisible = btNextFrame.IsVisible = paused;
		}
		btPause.Source = paused ? "player_play.png" : "player_pause.png";
		KeyBindings.SetTip(btPause, paused ? AppResources.Player_Play : AppResources.Player_Pause, new[] { KeyAction.PlayPause });
	}

	private async void SeekBack_Clicked(object sender, EventArgs e)
	{
		await SeekByAsync(-_seekStep);
	}

	private async void SeekForward_Clicked(object sender, EventArgs e)
	{
		await SeekByAsync(_seekStep);
	}

	private async Task SeekByAsync(TimeSpan delta)
	{
		MediaBlocksPipeline pipeline = _pipeline;
		if (!btSeekBack.IsEnabled || pipeline == null)
		{
			return;
		}
		TimeSpan position = await pipeline.Position_GetAsync() + delta;
		TimeSpan duration = await pipeline.DurationAsync();
		await pipeline.Position_SetAsync(position < TimeSpan.Zero ? TimeSpan.Zero : duration > TimeSpan.Zero && position > duration ? duration : position, false);
	}

	private void NextFrame_Clicked(object sender, EventArgs e)
	{
		if (btNextFrame.IsEnabled && (_pipeline?.NextFrame() ?? false))
		{
			ShowPaused(true);
		}
	}

	private async void PrevFrame_Clicked(object sender, EventArgs e)
	{
		if (!btPrevFrame.IsEnabled)
		{
			return;
		}
		MediaBlocksPipeline pipeline = _pipeline;
		VideoRendererBlock video = _video;
		if (pipeline == null || video == null || _stepping)
		{
			return;
		}

		_stepping = true;
		try
		{
			if (!_paused)
			{
				await pipeline.PauseAsync();
				ShowPaused(true);
			}
			double fps = video.GetVideoStreamInfo()?.FrameRate.Value ?? 0;
			if (!double.IsFinite(fps) || fps <= 0)
			{
				fps = 25;
			}
			TimeSpan shown = _onScreen?.Shown ?? await pipeline.Position_GetAsync();
			long frame = (long)Math.Floor(shown.TotalSeconds * fps + 0.01);
			TimeSpan target = TimeSpan.FromSeconds((Math.Max(0L, frame - 1) + 0.25) / fps);
			await pipeline.Position_SetAsync(target, false);

			int tries = 0;
			while (tries < 50 && Math.Floor((_onScreen?.Shown ?? target).TotalSeconds * fps + 0.01) != Math.Max(0L, frame - 1))
			{
				await Task.Delay(20);
				tries++;
			}
		}
		finally
		{
			_stepping = false;
		}
	}

	private async void Snapshot_Clicked(object sender, EventArgs e)
	{
		MediaBlocksPipeline pipeline = _pipeline;
		VideoRendererBlock video = _video;
		if (pipeline == null || video == null || !btSnapshot.IsEnabled || _closing || _stopping != null
			|| (_snapshot != null && !_snapshot.IsCompleted))
		{
			return;
		}
		btSnapshot.IsEnabled = false;
		_snapshot = SaveFrameAsync(pipeline, video);
		await _snapshot;
	}

	private async Task SaveFrameAsync(MediaBlocksPipeline pipeline, VideoRendererBlock video)
	{
		try
		{
			TimeSpan position = _onScreen?.Shown ?? await pipeline.Position_GetAsync();
			using SKBitmap frame = await video.Snapshot_GetAsync();
			if (frame == null)
			{
				ShowNote(AppResources.Player_SnapshotFailed);
				return;
			}
			(byte[] jpeg, byte[] thumbnail) = await Task.Run(() =>
			{
				using SKData data = frame.Encode(SKEncodedImageFormat.Jpeg, 92);
				return (data.ToArray(), MediaProbe.Encode(frame, SKEncodedOrigin.TopLeft));
			});
			string name = $"{Path.GetFileNameWithoutExtension(_info.OriginalFileName)} {(int)position.TotalHours:00}-{position:mm\\-ss\\.fff}.jpg";
			await using var input = new MemoryStream(jpeg);
			await MediaFileEncryptor.EncryptAsync(input, name, Path.Combine(Path.GetDirectoryName(_path), MediaFileEncryptor.CreateFileName()), _password,
				new MediaDetails(TimeSpan.Zero, new[] { thumbnail }, false, false), null, CancellationToken.None);
			ShowNote(AppResources.Player_SnapshotSaved);
			SavedFrames = true;
		}
		catch (Exception x) when (x is IOException || x is UnauthorizedAccessException)
		{
			Telemetry.Error(x, "playback");
			ShowNote(x.Message);
		}
		catch (Exception x)
		{
			Telemetry.Error(x, "playback");
			ShowNote(AppResources.Player_SnapshotFailed);
		}
		finally
		{
			btSnapshot.IsEnabled = btPause.IsEnabled && !_ended && !_closing && _stopping == null;
		}
	}

	private async void Cover_Clicked(object sender, EventArgs e)
	{
		VideoRendererBlock video = _video;
		if (video == null || !btCover.IsEnabled || _closing || _stopping != null
			|| (_snapshot != null && !_snapshot.IsCompleted))
		{
			return;
		}
		btCover.IsEnabled = false;
		_snapshot = TakeCoverAsync(video);
		await _snapshot;
	}

	private async Task TakeCoverAsync(VideoRendererBlock video)
	{
		string path = _path;
		try
		{
			using SKBitmap frame = await video.Snapshot_GetAsync();
			if (frame == null)
			{
				ShowNote(AppResources.Player_SnapshotFailed);
				return;
			}
			Covers[path] = await Task.Run(() => MediaProbe.Encode(frame, SKEncodedOrigin.TopLeft));
			ShowNote(AppResources.Player_CoverSet);
		}
		catch (Exception x)
		{
			Telemetry.Error(x, "playback");
			ShowNote(AppResources.Player_SnapshotFailed);
		}
		finally
		{
			btCover.IsEnabled = btPause.IsEnabled && !_ended && !_closing && _stopping == null;
		}
	}

	private async void ShowNote(string text)
	{
		int note = ++_notes;
		lbNote.Text = text;
		lbNote.IsVisible = true;
		lbName.IsVisible = false;
		SemanticScreenReader.Default.Announce(text);
		await Task.Delay(3000);
		if (note == _notes)
		{
			lbNote.IsVisible = false;
			lbName.IsVisible = true;
		}
	}

	private void ShowError(string text)
	{
		_notes++;
		if (lbName.Text != text)
		{
			SemanticScreenReader.Default.Announce(text);
		}
		lbName.Text = text;
		lbNote.IsVisible = imStart.IsVisible = false;
		lbName.IsVisible = grTop.IsVisible = pnBottom.IsVisible = true;
	}

	private void LayOutForPhone(bool audio)
	{
		foreach (View view in new View[] { videoView, imStart, aiLoading, pnAudio, bvGestures })
		{
			Grid.SetRow(view, 0);
			Grid.SetRowSpan(view, 3);
		}
		bvGestures.IsVisible = true;
		grTop.ZIndex = 1;
		grTop.InputTransparent = true;
		grTop.CascadeInputTransparent = false;
		grTop.BackgroundColor = pnBottom.BackgroundColor = MauiColor.FromArgb("#80000000");
		slVolume.IsVisible = false;
		if (!audio)
		{
			btPrevFrame.IsVisible = btNextFrame.IsVisible = false;
		}
	}

	private void Picture_SwipedLeft(object sender, SwipedEventArgs e)
	{
		MoveTo(1);
	}

	private void Picture_SwipedRight(object sender, SwipedEventArgs e)
	{
		MoveTo(-1);
	}

	private void Picture_SwipedDown(object sender, SwipedEventArgs e)
	{
		Back_Clicked(this, EventArgs.Empty);
	}

	private void Picture_Tapped(object sender, TappedEventArgs e)
	{
		grTop.IsVisible = pnBottom.IsVisible = !grTop.IsVisible;
	}

	private static string SpeedText(double rate)
	{
		return string.Format(AppResources.Player_SpeedValue, rate);
	}

	private async void Speed_Clicked(object sender, EventArgs e)
	{
		string[] names = Array.ConvertAll(Speeds, SpeedText);
		string choice = await DisplayActionSheetAsync(AppResources.Player_SpeedTitle, AppResources.Player_Cancel, null, names);
		int chosen = Array.IndexOf(names, choice);
		if (chosen >= 0)
		{
			await SetRateAsync(Speeds[chosen]);
		}
	}

	private async void StepSpeed(int step)
	{
		int next = Math.Clamp(Array.IndexOf(Speeds, _rate) + step, 0, Speeds.Length - 1);
		await SetRateAsync(Speeds[next]);
	}

	private Task SetRateAsync(double rate)
	{
		if (_pipeline == null || rate == _rate || (!btSpeed.IsEnabled && !_ended) || _closing || _stopping != null)
		{
			return Task.CompletedTask;
		}
		_rate = rate;
		btSpeed.Text = SpeedText(rate);
		if (_ended)
		{
			return Task.CompletedTask;
		}
		return _rateChange ??= ApplyRateAsync();
	}

	private async Task ApplyRateAsync()
	{
		try
		{
			while (_rate != _appliedRate)
			{
				MediaBlocksPipeline pipeline = _pipeline;
				if (pipeline == null || _closing || _stopping != null)
				{
					break;
				}
				double rate = _rate;

				// A paused pipeline may sit just before the frame on screen; move it onto that frame first.
				if (_paused && !_stepping && _onScreen?.Shown is TimeSpan shown && _video is VideoRendererBlock video)
				{
					double fps = video.GetVideoStreamInfo()?.FrameRate.Value ?? 0;
					TimeSpan frame = TimeSpan.FromSeconds(1 / (double.IsFinite(fps) && fps > 0 ? fps : 25));
					TimeSpan position = await pipeline.Position_GetAsync();
					if (position < shown && position >= shown - frame)
					{
						await pipeline.Position_SetAsync(shown + TimeSpan.FromMilliseconds(1), false);
						int tries = 0;
						while (tries < 50 && !_closing && _stopping == null && await pipeline.Position_GetAsync() < shown)
						{
							await Task.Delay(20);
							tries++;
						}
					}
				}

				if (await pipeline.Rate_SetAsync(rate))
				{
					_appliedRate = rate;
				}
				else if (_rate == rate)
				{
					_rate = _appliedRate;
					btSpeed.Text = SpeedText(_appliedRate);
				}
			}
		}
		catch (Exception)
		{
			_rate = _appliedRate;
			btSpeed.Text = SpeedText(_appliedRate);
		}
		finally
		{
			_rateChange = null;
		}
	}

	private void Mute_Clicked(object sender, EventArgs e)
	{
		if (_silenced && !_muted)
		{
			Unsilence();
			return;
		}
		_muted = !_muted;
		_silenced = false;
		if (_audio != null)
		{
			_audio.Mute = _muted;
		}
		btMute.Source = _muted ? "volume_off.png" : "volume.png";
		KeyBindings.SetTip(btMute, _muted ? AppResources.Player_Unmute : AppResources.Player_Mute, new[] { KeyAction.Mute });
	}

	private void Volume_ValueChanged(object sender, ValueChangedEventArgs e)
	{
		if (_audio != null)
		{
			_audio.Volume = e.NewValue;
		}
	}

	private void PlaceTools()
	{
		if (gdControls.Width <= 0)
		{
			return;
		}
		double side = (gdControls.Width - pnTransport.Measure(double.PositiveInfinity, double.PositiveInfinity).Width) / 2;
		bool below = _phone || side < pnTools.Measure(double.PositiveInfinity, double.PositiveInfinity).Width + 16;
		if (Grid.GetRow(pnTools) == (below ? 1 : 0))
		{
			return;
		}
		Grid.SetRow(pnTools, below ? 1 : 0);
		Grid.SetColumn(pnTools, below ? 0 : 2);
		Grid.SetColumnSpan(pnTools, below ? 3 : 1);
		pnTools.HorizontalOptions = below ? LayoutOptions.Center : LayoutOptions.End;
		pnTools.Margin = new Thickness(0, below ? 8 : 0, 0, 0);
	}

	private void FullScreen_Clicked(object sender, EventArgs e)
	{
		SetFullScreen(!_fullScreen);
	}

	private void SetFullScreen(bool fullScreen)
	{
#if WINDOWS
		Microsoft.UI.Windowing.AppWindow appWindow = (Window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.AppWindow;
		appWindow?.SetPresenter(fullScreen ? Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen : Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
#endif
		_fullScreen = fullScreen;
		btFullScreen.Source = fullScreen ? "minimize.png" : "maximize.png";
		if (fullScreen)
		{
			KeyBindings.SetTip(btFullScreen, AppResources.Player_ExitFullScreen, Array.Empty<KeyAction>());
			return;
		}
		KeyBindings.SetTip(btFullScreen, AppResources.Player_FullScreen, new[] { KeyAction.FullScreen });
	}

	private async void tmPosition_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
	{
		await MainThread.InvokeOnMainThreadAsync(async () =>
		{
			MediaBlocksPipeline pipeline = _pipeline;
			if (pipeline == null || _ended)
			{
				return;
			}
			TimeSpan position = await pipeline.Position_GetAsync();
			TimeSpan duration = await pipeline.DurationAsync();
			if (pipeline != _pipeline || _ended)
			{
				return;
			}
			if (position > TimeSpan.Zero && !_switching)
			{
				imStart.IsVisible = false;
			}
			if (position != _lastPosition)
			{
				_lastPosition = position;
				_moved = Environment.TickCount64;
			}
			_isTimerUpdate = true;
			if (duration > TimeSpan.Zero)
			{
				slSeeking.Maximum = duration.TotalMilliseconds;
				lbDuration.Text = LibraryCard.FormatDuration(duration);
			}
			slSeeking.Value = Math.Min(position.TotalMilliseconds, slSeeking.Maximum);
			lbPosition.Text = LibraryCard.FormatDuration(position);
			_isTimerUpdate = false;
		});
	}

	private async void Seeking_ValueChanged(object sender, ValueChangedEventArgs e)
	{
		if (_isTimerUpdate)
		{
			return;
		}
		MediaBlocksPipeline pipeline = _pipeline;
		if (pipeline != null)
		{
			await pipeline.Position_SetAsync(TimeSpan.FromMilliseconds(e.NewValue), false);
		}
	}

	private void Slider_Tapped(object sender, TappedEventArgs e)
	{
		if (sender is not Slider slider || !slider.IsEnabled || slider.Width <= 0)
		{
			return;
		}
		Point? point = e.GetPosition(slider);
		if (point is not Point tapped)
		{
			return;
		}
		slider.Value = slider.Minimum + Math.Clamp(tapped.X / slider.Width, 0, 1) * (slider.Maximum - slider.Minimum);
	}
}

namespace VisioForge.Core.UI.MAUI.Skins;

using System;
using System.Globalization;
using System.Threading.Tasks;

#if __WINDOWS__
using Microsoft.Maui.Platform;
#endif

using VisioForge.Core.MediaPlayer;
using VisioForge.Core.MediaPlayerX;
using VisioForge.Core.Types;
using VisioForge.Core.UI.Skins;

public partial class SkinPlayerControls : IDisposable
{
    private Skin _skin = null!;

    public static readonly BindableProperty SkinNameProperty = BindableProperty.Create(
        nameof(SkinName),
        typeof(string),
        typeof(SkinPlayerControls),
        null,
        BindingMode.OneWay,
        propertyChanged: SkinNamePropertyChanged);

    public string SkinName
    {
        get => (string)this.GetValue(SkinNameProperty);
        set => this.SetValue(SkinNameProperty, value);
    }

    private void SkinNamePropertyChanged(string skinName)
    {
        this._skin = SkinManager.GetSkinByName(skinName);

        this.UpdateUI();
    }

    private static void SkinNamePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
    {
        ((SkinPlayerControls)bindable)?.SkinNamePropertyChanged((string)newvalue);
    }

    public event EventHandler<SkinActionEventArgs> OnAction;

    public event EventHandler OnStopClick;

    public event EventHandler OnPlayClick;

    public event EventHandler OnPrepareStopClick;

    public event EventHandler OnPreparePlayClick;

    public string Filename { get; set; }

    private IMediaPlayerControls _player = null;

    public IMediaPlayerControls Player
    {
        get => this._player;
        set
        {
            if (this._player != null)
            {
                if (this._player is MediaPlayerCoreX playerX)
                {
                    playerX.OnStart -= this.PlayerOnStart;
                }

                if (this._player is MediaPlayerCore player)
                {
                    player.OnStart -= this.PlayerOnStart;
                }
            }

            this._player = value;

            if (this._player != null)
            {
                if (this._player is MediaPlayerCoreX playerX)
                {
                    playerX.OnStart += this.PlayerOnStart;
                }

                if (this._player is MediaPlayerCore player)
                {
                    player.OnStart += this.PlayerOnStart;
                }
            }
        }
    }

    private System.Timers.Timer _tmPosition = new(500);

    private System.Timers.Timer _tmShowHide = new(50);

    private volatile bool _isTimerUpdate;

#if __WINDOWS__
    private LayoutPanel _windowsPlatformView;
#endif

    private volatile bool disposedValue;

    private TimeSpan _tmShowHideDelay = TimeSpan.Zero;

    private const double NarrowLayoutWidth = 600;
    private bool? _narrowLayout; // null = uninitialized

    public SkinPlayerControls()
    {
        this.InitializeComponent();

        this._tmPosition.Elapsed += this.tmPosition_Elapsed;
        this._tmShowHide.Elapsed += this.tmShowHide_Elapsed;

        this.SizeChanged += this.SkinPlayerControls_SizeChanged;

        this.pnMain.HandlerChanged += this.pnMain_HandlerChanged;

        this.Loaded += this.SkinPlayerControls_Loaded;
        this.Unloaded += this.SkinPlayerControls_Unloaded;
    }

    private void pnMain_HandlerChanged(object sender, EventArgs e)
    {
        var platformView = (sender as StackLayout)?.Handler?.PlatformView;

        if (platformView is null || this.disposedValue)
        {
            return;
        }

#if __WINDOWS__
        var panel = (LayoutPanel)platformView;

        if (this._windowsPlatformView != null)
        {
            this._windowsPlatformView.PointerEntered -= this.Win_PointerEntered;
            this._windowsPlatformView.PointerExited -= this.Win_PointerExited;
        }

        this._windowsPlatformView = panel;
        this._windowsPlatformView.PointerEntered += this.Win_PointerEntered;
        this._windowsPlatformView.PointerExited += this.Win_PointerExited;
#endif
    }

#if __WINDOWS__
    private void Win_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (this.disposedValue || this._tmShowHide == null)
        {
            return;
        }

        this._tmShowHideDelay = TimeSpan.FromMilliseconds(2000);
        this._tmShowHide.Start();
    }

    private void Win_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (this.disposedValue || this._tmShowHide == null)
        {
            return;
        }

        this._tmShowHideDelay = TimeSpan.Zero;
        this._tmShowHide.Stop();

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (this.disposedValue)
            {
                return;
            }

            this.UpdateUIBackground();
            this.SetControlsOpacity(1);
        });
    }
#endif

    private void SkinPlayerControls_SizeChanged(object sender, EventArgs e)
    {
        if (Width <= 0)
        {
            return;
        }

        // Adjust volume slider width relative to control width
        slVolume.WidthRequest = Math.Max(60, Math.Min(150, Width * 0.3));

        bool isNarrow = Width < NarrowLayoutWidth;

        if (isNarrow == _narrowLayout)
        {
            return;
        }

        _narrowLayout = isNarrow;

        Microsoft.Maui.Controls.Grid.SetRow(pnTransport, isNarrow ? 1 : 0);
        Microsoft.Maui.Controls.Grid.SetColumn(pnTransport, isNarrow ? 0 : 1);
        Microsoft.Maui.Controls.Grid.SetColumnSpan(pnTransport, isNarrow ? 3 : 1);

        lbOpenFile.IsVisible = !isNarrow;

        btPrevFrame.Margin = isNarrow
            ? new Thickness(20, 5, 5, 5)
            : new Thickness(50, 5, 5, 5);

        btSpeed.Margin = isNarrow
            ? new Thickness(5)
            : new Thickness(5, 5, 50, 5);

        grButtons.Margin = isNarrow
            ? new Thickness(8)
            : new Thickness(16);
    }

    private void PlayerOnStart(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (this.disposedValue || this._player == null)
            {
                return;
            }

            var duration = await this._player.DurationAsync();

            this.slSeeking.Maximum = duration.TotalMilliseconds;
        });
    }

    private void tmShowHide_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (this.disposedValue)
        {
            return;
        }

        try
        {
            if (this._tmShowHideDelay != TimeSpan.Zero && this._tmShowHideDelay.TotalMilliseconds >= this._tmShowHide.Interval)
            {
                this._tmShowHideDelay = this._tmShowHideDelay.Subtract(TimeSpan.FromMilliseconds(this._tmShowHide.Interval));
                return;
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (this.disposedValue)
                {
                    return;
                }

                var color = ((SolidColorBrush)this.pnMain.Background).Color;
                var alpha = color.Alpha;

                if (alpha >= 0.05f)
                {
                    alpha -= 0.05f;
                }
                else
                {
                    alpha = 0;
                }

                this.SetControlsOpacity(alpha);

                color = new Microsoft.Maui.Graphics.Color(color.Red, color.Green, color.Blue, alpha);

                this.pnMain.Background = new SolidColorBrush(color);

                if (alpha <= 0)
                {
                    _tmShowHide?.Stop();
                }
            });
        }
        catch
        {

        }
    }

    private void SetControlsOpacity(double value)
    {
        this.btNextFrame.Opacity = value;
        this.btPrevFrame.Opacity = value;
        this.btOpen.Opacity = value;
        this.btPlayPause.Opacity = value;
        this.slSeeking.Opacity = value;
        this.slVolume.Opacity = value;
        this.btAudioMute.Opacity = value;
        this.btSettings.Opacity = value;
        this.lbDuration.Opacity = value;
        this.lbFilename.Opacity = value;
        this.lbOpenFile.Opacity = value;
        this.lbPosition.Opacity = value;
        this.btSpeed.Opacity = value;
    }

    private void SkinPlayerControls_Unloaded(object sender, EventArgs e)
    {
        // the page may come back: only pause the position polling, Dispose is left to the owner
        this._tmPosition?.Stop();
    }

    private void SkinPlayerControls_Loaded(object sender, EventArgs e)
    {
        if (this._player != null && this._player.State != PlaybackState.Stop)
        {
            this._tmPosition?.Start();
        }

        this.UpdateUI();
    }

    private void UpdateSliderStyle(Slider slider, ResourceDictionary styleDict)
    {
        if (this._skin == null)
        {
            return;
        }

        foreach (var dictEntry in styleDict.Values)
        {
            if (dictEntry is Style style)
            {
                if (style.TargetType.Name == "Slider")
                {
                    slider.Style = style;
                }
            }
        }
    }

    private void UpdateUI()
    {
        if (this._skin == null)
        {
            return;
        }

        this.UpdateUIBackground();
        this.UpdateTextColors();
    }

    private void UpdateTextColors()
    {
        if (this._skin.TextColor != null)
        {
            var txtColor = this._skin.TextColor.Value;
            var color = new Microsoft.Maui.Graphics.Color(txtColor.Red, txtColor.Green, txtColor.Blue, txtColor.Alpha);
            this.lbPosition.TextColor = color;
            this.lbDuration.TextColor = color;
            this.lbFilename.TextColor = color;
            this.lbOpenFile.TextColor = color;
        }
    }

    private void UpdateUIBackground()
    {
        if (this._skin?.BackgroundColor != null)
        {
            var bkgColor = this._skin.BackgroundColor.Value;
            var color = new Microsoft.Maui.Graphics.Color(bkgColor.Red, bkgColor.Green, bkgColor.Blue, bkgColor.Alpha);
            this.pnMain.Background = new SolidColorBrush(color);
        }
    }

    private async void slSeeking_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (this._isTimerUpdate == false && this._player != null)
        {
            await this._player.Position_SetAsync(TimeSpan.FromMilliseconds(e.NewValue), false);
        }
    }

    private async void PlayPauseAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_Pause);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }

        if (this._player.State == PlaybackState.Play)
        {
            await this._player.PauseAsync();
            btPlayPause.ElementType = SkinElementType.PlayButton_Play;
        }
        else if (this._player.State == PlaybackState.Pause)
        {
            await this._player.ResumeAsync();
            btPlayPause.ElementType = SkinElementType.PlayButton_Stop;
        }
        else if (this._player.State == PlaybackState.Stop)
        {
            OnPreparePlayClick?.Invoke(this, EventArgs.Empty);
            if (this._player.State == PlaybackState.Play || this._player.State == PlaybackState.Pause)
            {
                return;
            }

            await this._player.OpenAsync(Filename);
            await this._player.PlayAsync(false);

            this._tmPosition.Start();

            OnPlayClick?.Invoke(this, EventArgs.Empty);

            btPlayPause.ElementType = SkinElementType.PlayButton_Stop;
        }
    }

    private async Task StopAll()
    {
        if (this._player == null)
        {
            return;
        }

        OnPrepareStopClick?.Invoke(this, EventArgs.Empty);

        this._tmPosition.Stop();
        this._tmShowHide?.Stop();

        await Task.Run(async () =>
        {
            await this._player.StopAsync();
        });

        OnStopClick?.Invoke(this, EventArgs.Empty);
    }

    private async void tmPosition_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (this.disposedValue || this._player == null)
        {
            return;
        }

        try
        {
            var pos = await this._player.Position_GetAsync();
            var progress = (int)pos.TotalMilliseconds;

            if (this.disposedValue || this._player == null)
            {
                return;
            }

            var dispatcher = this.Dispatcher;
            if (!dispatcher.IsDispatchRequired)
            {
                this.UpdatePositionUI(pos, progress);
            }
            else
            {
                dispatcher.Dispatch(() =>
                {
                    if (this.disposedValue || this._player == null)
                    {
                        return;
                    }

                    this.UpdatePositionUI(pos, progress);
                });
            }
        }
        catch (Exception ex)
        {
            if (this._skin?.Context is not null)
            {
                this._skin.Context.Error(nameof(SkinPlayerControls), nameof(this.tmPosition_Elapsed), ex.Message, ex);
            }
            else if (SkinManager.Context is not null)
            {
                SkinManager.Context.Error(nameof(SkinPlayerControls), nameof(this.tmPosition_Elapsed), ex.Message, ex);
            }
            else
            {
                System.Diagnostics.Trace.TraceError($"[{nameof(SkinPlayerControls)}][{nameof(this.tmPosition_Elapsed)}] {ex}");
            }
        }
    }

    private void UpdatePositionUI(TimeSpan pos, int progress)
    {
        _isTimerUpdate = true;

        if (progress > this.slSeeking.Maximum)
        {
            this.slSeeking.Value = this.slSeeking.Maximum;
        }
        else
        {
            this.slSeeking.Value = progress;
        }

        this.lbPosition.Text = pos.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

        this.lbDuration.Text = this._player.Duration().ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

        _isTimerUpdate = false;
    }

    private void slVolume_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (this._player != null && btAudioMute.ElementType == SkinElementType.Audio)
        {
            this._player.Volume_Set(e.NewValue / 100);
        }
    }

    private void PrevFileAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_PrevFile);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }
    }

    private void PrevFrameAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_PrevFrame);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }

        this._player.PrevFrame();
    }

    private void NextFrameAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_NextFrame);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }

        this._player?.NextFrame();
    }

    private void NextFileAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_NextFile);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }
    }

    private void FullScreenAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_FullScreen);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }
    }

    private void SettingsAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.PlayButton_Options);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }
    }

    private async void OpenFileAction(object sender, EventArgs e)
    {
        await this.StopAll();
        this.btPlayPause.ElementType = SkinElementType.PlayButton_Play;

        try
        {
            var result = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync();
            if (result != null)
            {
                Filename = result.FullPath;
                this.lbFilename.Text = this.Filename;
                this.lbFilename.IsVisible = true;
            }
        }
        catch (Exception)
        {
            // The user canceled or something went wrong
        }
    }

    private void AudioMuteAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.Audio);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }

        if (btAudioMute.ElementType == SkinElementType.Audio)
        {
            btAudioMute.ElementType = SkinElementType.AudioMute;

            this._player.Volume_Set(0);

            this.slVolume.IsEnabled = false;
        }
        else
        {
            btAudioMute.ElementType = SkinElementType.Audio;

            this._player.Volume_Set(this.slVolume.Value / 100);

            this.slVolume.IsEnabled = true;
        }
    }

    private async void SpeedAction(object sender, EventArgs e)
    {
        if (OnAction != null)
        {
            var evt = new SkinActionEventArgs(SkinElementType.SpeedDefaultButton);

            OnAction.Invoke(this, evt);

            if (evt.HandleAndIgnore)
            {
                return;
            }
        }

        if (this._player == null)
        {
            return;
        }

        if (this.btSpeed.ElementType == SkinElementType.SpeedDefaultButton)
        {
            this.btSpeed.ElementType = SkinElementType.SpeedFastButton;

            await this._player.SetSpeedAsync(2.0);
        }
        else if (this.btSpeed.ElementType == SkinElementType.SpeedFastButton)
        {
            this.btSpeed.ElementType = SkinElementType.SpeedSlowButton;
            await this._player.SetSpeedAsync(0.5);
        }
        else if (this.btSpeed.ElementType == SkinElementType.SpeedSlowButton)
        {
            this.btSpeed.ElementType = SkinElementType.SpeedDefaultButton;
            await this._player.SetSpeedAsync(1.0);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!this.disposedValue)
        {
            this.disposedValue = true;

            if (disposing)
            {
#if __WINDOWS__
                if (this._windowsPlatformView != null)
                {
                    this._windowsPlatformView.PointerEntered -= this.Win_PointerEntered;
                    this._windowsPlatformView.PointerExited -= this.Win_PointerExited;
                    this._windowsPlatformView = null;
                }
#endif
                // dispose managed state (managed objects)
                if (this._tmPosition != null)
                {
                    this._tmPosition.Stop();
                    this._tmPosition.Elapsed -= this.tmPosition_Elapsed;
                    this._tmPosition.Dispose();
                    this._tmPosition = null;
                }

                if (this._tmShowHide != null)
                {
                    this._tmShowHide.Stop();
                    this._tmShowHide.Elapsed -= this.tmShowHide_Elapsed;
                    this._tmShowHide.Dispose();
                    this._tmShowHide = null;
                }

                if (this._player != null)
                {
                    if (this._player is MediaPlayerCoreX playerX)
                    {
                        playerX.OnStart -= this.PlayerOnStart;
                    }

                    if (this._player is MediaPlayerCore player)
                    {
                        player.OnStart -= this.PlayerOnStart;
                    }

                    this._player = null;
                }
            }
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        this.Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

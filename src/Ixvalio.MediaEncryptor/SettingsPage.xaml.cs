/*
 * Modal settings page that loads the current AppSettings into its pickers and switches and writes
 * each change straight back. It hides rows by platform and device idiom, and it builds one
 * key-binding row per KeyAction. A key button starts a capture through PageKeys.CaptureKeys. The
 * returned handle lives in _capture until StopCapture disposes it and relabels every button.
 * Purchase state and the library's second-password availability are refreshed through events that
 * are attached on Loaded and detached on Unloaded. The _closing flag lets the page pop itself only
 * once.
 */
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Action whose button is waiting for a keypress, or null when nothing is being captured;
    /// ShowKeys shows the press-a-key prompt on that button.
    /// </summary>
    private KeyAction? _capturing;
    /// <summary>
    /// Handle from PageKeys.CaptureKeys whose disposal ends the capture; StopCapture always clears
    /// it together with _capturing.
    /// </summary>
    private IDisposable? _capture;
    /// <summary>
    /// Set when the page starts popping itself, so later Back, second-password or help clicks do
    /// nothing instead of popping twice or pushing onto a closing page.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Page that opened these settings; when null, the second-password and help rows are hidden and
    /// second password can never be opened.
    /// </summary>
    private readonly LibraryPage? _library;
    private readonly Dictionary<KeyAction, Button> _keyButtons = new();

    public SettingsPage(LibraryPage? library = null)
    {
        InitializeComponent();
        _library = library;

        // The second-password and help rows appear only when the page was opened with a library.
        pnSecondPasswordRow.IsVisible = pnHelp.IsVisible = library is not null;
        Loaded += (_, _) =>
        {
            // Detaching before attaching keeps a single handler even if the page is loaded more
            // than once.
            Purchases.Changed -= ShowPurchase;
            Purchases.Changed += ShowPurchase;
            ShowPurchase();
            if (library is not null)
            {
                library.BusyChanged -= SyncSecondPassword;
                library.BusyChanged += SyncSecondPassword;
                SyncSecondPassword();
            }
        };
        Unloaded += (_, _) =>
        {
            if (library is not null) library.BusyChanged -= SyncSecondPassword;
        };

        // Re-read whenever the library reports a busy change, so the row is greyed to 0.4 opacity
        // whenever switching the password is not allowed.
        void SyncSecondPassword()
        {
            btSecondPassword.IsEnabled = library?.CanSwitchPassword ?? false;
            pnSecondPassword.Opacity = btSecondPassword.IsEnabled ? 1d : 0.4d;
        }

        // Escape first cancels a pending key capture; only a second press leaves the page.
        PageKeys.OnEscape(this, () =>
        {
            if (_capturing is not null) { StopCapture(); }
            else { SendBackButtonPressed(); }
        });

        pkSeek.ItemsSource = AppSettings.SeekChoices.Select(
            seconds => string.Format(System.Globalization.CultureInfo.CurrentCulture,
                AppResources.Settings_Seconds, seconds)).ToList();
        // IndexOf gives -1 when the stored value is not among the choices, which leaves the picker
        // empty; the change handler ignores negative indexes, so nothing is written back.
        pkSeek.SelectedIndex = Array.IndexOf(AppSettings.SeekChoices, AppSettings.SeekSeconds);
        swAutoNext.IsToggled = AppSettings.AutoNext;
        pnCamera.IsVisible = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android
            || Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS;
        pkCodec.ItemsSource = new List<string>
        {
            AppResources.Settings_CodecH264,
            AppResources.Settings_CodecHevc
        };
        // Index 1 means HEVC and index 0 means H.264, the same mapping Codec_Changed uses when
        // saving.
        pkCodec.SelectedIndex = AppSettings.CameraHevc ? 1 : 0;
        pkQuality.ItemsSource = new List<string>
        {
            AppResources.Settings_QualityEconomy,
            AppResources.Settings_QualityStandard,
            AppResources.Settings_QualityHigh
        };
        // CameraQuality is stored as the picker index: 0 economy, 1 standard, 2 high.
        pkQuality.SelectedIndex = AppSettings.CameraQuality;

        pkAutoLock.ItemsSource = AppSettings.AutoLockChoices.Select(
            minutes => minutes == 0 ? AppResources.Settings_Never
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    AppResources.Settings_Minutes, minutes)).ToList();
        pkAutoLock.SelectedIndex = Array.IndexOf(AppSettings.AutoLockChoices, AppSettings.AutoLockMinutes);
        swLockOnMinimize.IsToggled = AppSettings.LockOnMinimize;
        swSendReports.IsToggled = AppSettings.SendReports;
        lbLockOnMinimize.Text = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst
            ? AppResources.Settings_LockOnHide : AppResources.Settings_LockOnMinimize;
        // The accessible description follows whichever wording the label got, so screen readers
        // match the Mac or non-Mac text.
        swLockOnMinimize.SetValue(SemanticProperties.DescriptionProperty, lbLockOnMinimize.Text);
        pnAutoLock.IsVisible = Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI
            || Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst;
        // For example, on Windows opened from the library both boxes show; on Android without a
        // library both stay hidden.
        bxAutoLock.IsVisible = pnSecondPasswordRow.IsVisible && pnAutoLock.IsVisible;
        bxLockOnMinimize.IsVisible = pnSecondPasswordRow.IsVisible || pnAutoLock.IsVisible;
        pnKeyboard.IsVisible = Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Desktop;

        // The FullScreen binding row is offered only on WinUI.
        foreach (var action in Enum.GetValues<KeyAction>()
                         .Where(action => action != KeyAction.FullScreen
                             || Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI))
        {
            var name = KeyBindings.Name(action);
            var key = new Button
            {
                MinimumWidthRequest = 140,
                BackgroundColor = Colors.Transparent,
                BorderColor = (Color)Application.Current!.Resources["Outline"],
                BorderWidth = 1,
                TextColor = (Color)Application.Current!.Resources["TextPrimary"]
            };
            key.SetValue(SemanticProperties.DescriptionProperty, name);
            key.Clicked += (_, _) => Key_Clicked(action);
            _keyButtons[action] = key;

            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 16
            };
            row.Add(new Label { Text = name, Style = (Style)Resources["Setting"] });
            row.Add(key, 1);
            pnKeys.Children.Add(row);
        }
        ShowKeys();
        ShowPurchase();
        // Ending the capture here keeps no key hook alive after the page is gone.
        Unloaded += (_, _) =>
        {
            StopCapture();
            Purchases.Changed -= ShowPurchase;
        };
    }

    private void ShowPurchase()
    {
        lbOwned.IsVisible = Purchases.IsPro;
        // The buy panel stays visible for Pro users when TakesKey is true, while the buy button
        // itself hides once Pro is owned.
        pnBuy.IsVisible   = !Purchases.IsPro || Purchases.TakesKey;
        btBuy.IsVisible   = !Purchases.IsPro;
        btBuy.Text        = AppResources.Purchase_Buy;
        btBuy.SetValue(SemanticProperties.DescriptionProperty, btBuy.Text);
        btRestore.Text    = Purchases.RestoreText;
        lbNote.Text       = Purchases.Note;
        btRestore.SetValue(SemanticProperties.DescriptionProperty, btRestore.Text);
    }

    private async void Buy_Clicked(object? sender, EventArgs e)
    {
        // Both buttons stay disabled while the purchase page is open, so a second buy or restore
        // cannot start at the same time.
        btBuy.IsEnabled = btRestore.IsEnabled = false;
        await ProPage.ShowAsync(this);
        btBuy.IsEnabled = btRestore.IsEnabled = true;
    }

    private async void Restore_Clicked(object? sender, EventArgs e)
    {
        btBuy.IsEnabled = btRestore.IsEnabled = false;
        await Purchases.RestoreAsync(this);
        btBuy.IsEnabled = btRestore.IsEnabled = true;
    }

    private void ShowKeys()
    {
        foreach (var (action, button) in _keyButtons)
        {
            // An empty label means the action has no key and is shown as Key_None.
            var name = KeyBindings.Labels([action]);
            button.Text = action == _capturing ? AppResources.Settings_PressKey
                : name.Length > 0 ? name : AppResources.Key_None;
        }
    }

    private void Key_Clicked(KeyAction action)
    {
        // Clicking the capturing button again cancels; clicking another one ends the old capture
        // first, so at most one hook is live.
        if (action == _capturing) { StopCapture(); return; }
        StopCapture();
        _capturing = action;
        _capture = PageKeys.CaptureKeys(this, key =>
        {
            // The captured key is saved, then StopCapture disposes the hook and relabels the
            // buttons.
            KeyBindings.Set(action, key);
            StopCapture();
        });
        ShowKeys();
    }

    private void StopCapture()
    {
        _capture?.Dispose();
        _capture = null;
        _capturing = null;
        ShowKeys();
    }

    private void ResetKeys_Clicked(object? sender, EventArgs e)
    {
        // Stopping first means a pending capture cannot overwrite a binding right after the reset.
        StopCapture();
        KeyBindings.Reset();
        ShowKeys();
    }

    private void Seek_Changed(object? sender, EventArgs e)
    {
        if (pkSeek.SelectedIndex >= 0) AppSettings.SeekSeconds = AppSettings.SeekChoices[pkSeek.SelectedIndex];
    }

    private void AutoNext_Toggled(object? sender, ToggledEventArgs e) => AppSettings.AutoNext = e.Value;

    private void Codec_Changed(object? sender, EventArgs e)
    {
        if (pkCodec.SelectedIndex >= 0) AppSettings.CameraHevc = pkCodec.SelectedIndex == 1;
    }

    private void Quality_Changed(object? sender, EventArgs e)
    {
        if (pkQuality.SelectedIndex >= 0) AppSettings.CameraQuality = pkQuality.SelectedIndex;
    }

    private void AutoLock_Changed(object? sender, EventArgs e)
    {
        if (pkAutoLock.SelectedIndex >= 0) AppSettings.AutoLockMinutes = AppSettings.AutoLockChoices[pkAutoLock.SelectedIndex];
    }

    private void LockOnMinimize_Toggled(object? sender, ToggledEventArgs e) => AppSettings.LockOnMinimize = e.Value;

    private void SendReports_Toggled(object? sender, ToggledEventArgs e) => AppSettings.SendReports = e.Value;

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        if (_closing) return;
        _closing = true;
        StopCapture();
        await Navigation.PopModalAsync();
    }

    private async void SecondPassword_Clicked(object? sender, EventArgs e)
    {
        // The library opens the second-password flow only after this modal is popped, and only if
        // it still allows switching.
        if (_closing || _library is not { CanSwitchPassword: true }) return;
        _closing = true;
        await Navigation.PopModalAsync();
        _library.OpenSecondPassword();
    }

    private async void Help_Clicked(object? sender, EventArgs e)
    {
        // Help is pushed only while this page is the top modal, so repeated clicks do not stack
        // several help pages.
        if (!_closing && Navigation.ModalStack[^1] == this) await Navigation.PushModalAsync(new HelpPage());
    }

    protected override bool OnBackButtonPressed()
    {
        // The hardware back button goes through Back_Clicked and its _closing guard; returning
        // true suppresses the default navigation.
        Back_Clicked(this, EventArgs.Empty);
        return true;
    }
}

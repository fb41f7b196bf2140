/*
 * Collects a new password (entered twice), an optional hint and an optional expiry day. It then
 * streams the item at the stored path through MediaFileEncryptor.ShareAsync into a newly named
 * file handed to Downloads.SaveAsync. Only one run is tracked at a time: _running supplies the
 * token passed to the encryptor, and _finished completes in every outcome, so CancelAsync and
 * closing wait for the run to end before the page is popped.
 */
using System.Globalization;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
namespace Ixvalio.MediaEncryptor;

/// <summary>Creates a separate password-protected copy of a library item for another recipient; the library item itself stays as it is.</summary>
public partial class SharePage : ContentPage
{
    private readonly string _path;
    private readonly LibraryPassword _password;

    /// <summary>
    /// Non-null only while a share is running; Share_Clicked returns early while it is set.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// After a run ends, this still holds that run's completed source, so awaiting it later returns
    /// at once.
    /// </summary>
    private TaskCompletionSource? _finished;

    internal bool IsRunning => _running is not null;

    public SharePage(string path, LibraryPassword password, MediaInfo info)
    {
        InitializeComponent();
        PageKeys.OnEscape(this, () => Close_Clicked(this, EventArgs.Empty));
        _path = path;
        _password = password;

        lbText.Text = string.Format(CultureInfo.CurrentCulture, AppResources.Share_Text, info.OriginalFileName);
        dpExpires.MinimumDate = DateTime.Today;
        dpExpires.Date = DateTime.Today.AddDays(7);
        // If the item already expires, expiry is forced on and capped at its last day, so the copy
        // cannot outlive it; a default of today plus seven days is pulled back to that day when it
        // comes earlier.
        if (info.ExpiresAt is { } currentExpiresAt)
        {
            var currentLimit = OpenFilePage.LastDay(currentExpiresAt);
            cbExpires.IsChecked = true;
            cbExpires.IsEnabled = false;
            dpExpires.MaximumDate = currentLimit;
            dpExpires.Date = currentLimit < dpExpires.Date ? currentLimit : dpExpires.Date;
        }

        Loaded += (_, _) => edPassword.Focus();
    }

    private void Expires_CheckedChanged(object? sender, CheckedChangedEventArgs e) => dpExpires.IsEnabled = e.Value;

    private async void Share_Clicked(object? sender, EventArgs e)
    {
        if (_running is not null) return;
        var password = edPassword.Text ?? string.Empty;
        if (password.Length == 0 || password != edRepeat.Text)
        {
            ShowError(password.Length == 0 ? AppResources.Unlock_Empty : AppResources.Unlock_Mismatch);
            return;
        }

        // The chosen day is inclusive: picking the 10th gives local midnight at the start of the
        // 11th, converted to UTC.
        DateTimeOffset? expiresAt = cbExpires.IsChecked && dpExpires.Date is { } date
            ? new DateTimeOffset(date.Date.AddDays(1)).ToUniversalTime()
            : null;

        // Assigned before the first await so repeated clicks return early; finally clears the
        // field before the using disposes the source.
        using var running = _running = new CancellationTokenSource();
        using var to = new LibraryPassword(password);
        var finished = _finished = new TaskCompletionSource();
        SetBusy(true);
        try
        {
            var hint = edHint.Text?.Trim();
            var progress = new Progress<double>(value => pbProgress.Progress = value);
            var saved = await Downloads.SaveAsync(MediaFileEncryptor.CreateFileName(),
                output => MediaFileEncryptor.ShareAsync(_path, _password, output, to, hint, expiresAt, progress, running.Token));
            lbDone.Text = string.Format(CultureInfo.CurrentCulture, AppResources.Share_Saved, saved);
            lbDone.IsVisible = true;
            Telemetry.Track("share_copy_created");
            pnForm.IsVisible = btShare.IsVisible = false;
            btClose.Text = AppResources.Share_Done;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "share");
            ShowError(string.Format(CultureInfo.CurrentCulture, AppResources.Share_Failed, LibraryCard.Describe(ex)));
        }
        finally
        {
            _running = null;
            SetBusy(false);
            // Runs on success, cancellation and failure alike, releasing any CancelAsync waiting
            // on this run.
            finished.SetResult();
        }
    }

    public async Task CancelAsync()
    {
        // With no run in progress this cancels nothing, and awaiting an earlier run's completed
        // task returns immediately.
        _running?.Cancel();
        if (_finished is not null) await _finished.Task;
    }

    private async void Close_Clicked(object? sender, EventArgs e)
    {
        await CancelAsync();
        // Pops only when this page is topmost, since both Escape and the close button lead here.
        if (Navigation.ModalStack.LastOrDefault() == this)
            await Navigation.PopModalAsync();
    }

    private void ShowError(string message)
    {
        lbError.Text = message;
        lbError.IsVisible = true;
    }

    private void SetBusy(bool busy)
    {
        // Starting work hides any earlier error; finishing leaves the error's visibility
        // unchanged.
        lbError.IsVisible &= !busy;
        pnForm.IsEnabled = btShare.IsEnabled = !busy;
        pbProgress.IsVisible = busy;
        pbProgress.Progress = 0;
    }
}

using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using System.Security.Cryptography;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Asks for the password of a single .lenc file and opens it. The picker
/// hands back a copy rather than the file in place, so that copy is deleted
/// once the page is left.
/// </summary>
public partial class OpenFilePage : ContentPage
{
    private readonly string _path;
    private LibraryPassword? _password;

    public OpenFilePage(string path)
    {
        InitializeComponent();
        _path = path;
        lbFile.Text = Path.GetFileName(path);
        var hint = MediaFileEncryptor.ReadHint(path);
        lbHint.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.Unlock_Hint, hint);
        lbHint.IsVisible = hint != null;
    }

    /// <summary>Picks a .lenc file and shows this page for it.</summary>
    public static async Task PickAsync(INavigation navigation)
    {
        // Only Windows filters by extension. On Android and iOS any file can be picked, and a
        // wrong one surfaces as InvalidDataException on open.
        var types = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI, new[] { ".lenc" } },
            { DevicePlatform.Android, new[] { "*/*" } },
            { DevicePlatform.iOS, new[] { "public.data" } }
        });

        var picked = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = AppResources.Open_Title,
            FileTypes = types
        });
        if (picked == null)
        {
            return;
        }

        await navigation.PushModalAsync(new OpenFilePage(picked.FullPath));
    }

    private async void Open_Clicked(object? sender, EventArgs e)
    {
        // Ignores further clicks while a file is being opened.
        if (aiBusy.IsRunning)
        {
            return;
        }

        var text = edPassword.Text ?? string.Empty;
        if (text.Length == 0)
        {
            ShowError(AppResources.Unlock_Empty);
            return;
        }

        SetBusy(true);

        // A retry disposes the previous password before holding the new one.
        _password?.Dispose();
        var password = _password = new LibraryPassword(text);

        MediaInfo info;
        try
        {
            // Only the header is read, off the UI thread. The stream is disposed once Info is
            // read; the password stays held for the viewer.
            info = await Task.Run(() =>
            {
                using var stream = new EncryptedMediaStream(_path, password);
                return stream.Info;
            });
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "open");
            SetBusy(false);
            // A wrong password surfaces as CryptographicException and a file in another format as
            // InvalidDataException. Anything else shows its own message.
            ShowError(ex switch
            {
                CryptographicException => AppResources.Open_Wrong,
                InvalidDataException => AppResources.Open_NotIxvalio,
                _ => ex.Message
            });
            return;
        }

        // An expired file stops here, showing its last playable day.
        if (info.IsExpired)
        {
            SetBusy(false);
            ShowError(Expired(info));
            return;
        }

        try
        {
            Page page = info.Kind == MediaKind.Photo
                ? new PhotoPage(new[] { new LibraryItem(_path, 0, info) }, 0, password)
                : new PlayerPage(new[] { new LibraryItem(_path, 0, info) }, 0, password, inLibrary: false);

            await Navigation.PushModalAsync(page);
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "open");
            ShowError(string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.Open_Failed, ex.Message));
        }
        finally
        {
            // Busy is cleared whether or not the viewer opened. The password is kept either way.
            SetBusy(false);
        }
    }

    /// <summary>The message telling on which day this file stopped playing.</summary>
    public static string Expired(MediaInfo info) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.Media_Expired,
            info.ExpiresAt is { } expiresAt
                ? LastDay(expiresAt).ToString("d", System.Globalization.CultureInfo.CurrentCulture)
                : null);

    /// <summary>
    /// The last local calendar day on which a file expiring at the given instant
    /// could still be played.
    /// </summary>
    public static DateTime LastDay(DateTimeOffset expiresAt) =>
        expiresAt.AddTicks(-1).LocalDateTime.Date;

    /// <summary>Whether the page is working; the back button must not act while it is.</summary>
    internal bool IsWorking => aiBusy.IsRunning;

    /// <summary>Whether a password has been entered and is still held.</summary>
    internal bool IsOpen => _password != null;

    /// <summary>Gives up what the page holds — the password and the file on the device.</summary>
    internal void Forget()
    {
        _password?.Dispose();
        _password = null;
        DeleteCopy();
    }

    /// <summary>Removes the copy made for the picker, once it is no longer needed.</summary>
    private void DeleteCopy()
    {
        try
        {
            EncryptPage.DeletePickerCopy(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        if (aiBusy.IsRunning)
        {
            return;
        }

        // Password and picker copy are released before leaving, whichever way the page closes.
        _password?.Dispose();
        _password = null;
        DeleteCopy();

        // Shown over another page, the page is simply closed; otherwise the
        // unlock page takes its place.
        if (Navigation.ModalStack.LastOrDefault() == this)
        {
            await Navigation.PopModalAsync();
        }
        else
        {
            Window!.Page = new UnlockPage(null, true);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the system back. Back_Clicked itself ignores the press while busy.
        Back_Clicked(this, EventArgs.Empty);
        return true;
    }

    private void ShowError(string message)
    {
        lbError.Text = message;
        lbError.IsVisible = true;
    }

    private void SetBusy(bool busy)
    {
        // Going busy hides a stale error. Leaving busy keeps it hidden until ShowError shows a new
        // one.
        lbError.IsVisible = lbError.IsVisible && !busy;
        edPassword.IsEnabled = btOpen.IsEnabled = btBack.IsEnabled = !busy;
        aiBusy.IsVisible = aiBusy.IsRunning = busy;
    }
}

using System.Globalization;
using System.IO;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Windows.ApplicationModel.DataTransfer;

namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage : ContentPage
{
    void MaybeShowCover(int move)
    {
        // The |= only ever turns the cover on; a zero move leaves its visibility unchanged, while
        // _opening is set either way.
        bxCover.IsVisible |= move != 0;
        _opening = true;
    }

    void NextPreview(object? _, EventArgs __) => _hovered?.NextFrame();

    async void More_Clicked(object? sender, EventArgs e)
    {
        if (Busy || (sender as BindableObject)?.BindingContext is not LibraryCard card)
            return;

        // Decrypt and Share are offered only when the card allows them, and moving only when at
        // least one album name exists.
        var actions = card.CanDecrypt ? new List<string> { AppResources.Library_Decrypt } : new List<string>();
        if (card.CanShare)
            actions.Add(AppResources.Library_Share);
        if (_index.Names.Count > 0)
            actions.Add(AppResources.Library_MoveToAlbum);

        // With three cards selected including this one, the title is Library_Selected formatted
        // with 3; otherwise it is the card's name.
        var title = InSelection(card) && _selected.Count > 1
            ? string.Format(CultureInfo.CurrentCulture, AppResources.Library_Selected, _selected.Count)
            : card.Name;
        // Delete is passed as the destructive button, so it is offered for every card; Cancel
        // matches none of the branches below.
        var choice = await AskAsync(DisplayActionSheetAsync(title, AppResources.Library_AlbumCancel, AppResources.Library_Delete, actions.ToArray()));
        // The page may have been replaced while the sheet was open, in which case the choice is
        // dropped.
        if (Window?.Page != this)
            return;

        var standIn = new BindableObjectStandIn { BindingContext = card };
        if (choice == AppResources.Library_Decrypt)
            Decrypt_Clicked(standIn, e);
        else if (choice == AppResources.Library_Share)
            Share_Clicked(standIn, e);
        else if (choice == AppResources.Library_MoveToAlbum)
            MoveToAlbum_Clicked(standIn, e);
        else if (choice == AppResources.Library_Delete)
            Delete_Clicked(standIn, e);
    }

    async void Decrypt_Clicked(object? sender, EventArgs e)
    {
        // This runs before the Busy check, so a multi-card selection is handed to
        // DecryptSelected_Clicked in every case.
        if ((sender as BindableObject)?.BindingContext is LibraryCard clicked && InSelection(clicked) && _selected.Count > 1)
        {
            DecryptSelected_Clicked(sender, e);
            return;
        }
        if (Busy || (sender as BindableObject)?.BindingContext is not LibraryCard card)
            return;

        var info = card.Item.Info;
        if (info == null)
        {
            ShowStatus(AppResources.Library_Damaged);
            return;
        }
        // Files with an expiry are never written out here: expired ones report their expiry and
        // the rest report that they can't be decrypted.
        if (info.ExpiresAt.HasValue)
        {
            ShowStatus(info.IsExpired ? OpenFilePage.Expired(info) : AppResources.Media_NoDecrypt);
            return;
        }

        SetBusy(true);
        ShowStatus(string.Format(CultureInfo.CurrentCulture, AppResources.Library_Decrypting, info.OriginalFileName));
        try
        {
            var progress = new Progress<double>(value => pbProgress.Progress = value);
            var saved = await Downloads.SaveAsync(info.OriginalFileName,
                output => MediaFileEncryptor.DecryptAsync(card.Item.Path, output, _password, progress, default));
            ShowStatus(string.Format(CultureInfo.CurrentCulture, AppResources.Library_Decrypted, saved));
            if (card.IsSelected)
                StopSelecting();
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "decrypt");
            ShowStatus(string.Format(CultureInfo.CurrentCulture, AppResources.Library_DecryptFailed, info.OriginalFileName, LibraryCard.Describe(ex)));
        }
        finally
        {
            // Runs even when decryption throws, so the page never stays busy.
            SetBusy(false);
        }
    }

    async void Delete_Clicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not LibraryCard card)
            return;

        await DeleteAsync(InSelection(card) ? SelectedCards() : new List<LibraryCard> { card });
    }

    async void MoveToAlbum_Clicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not LibraryCard card)
            return;

        // A single move leaves selection mode alone; a selection is cleared only when the move
        // reports success.
        if (!InSelection(card))
        {
            await MoveToAlbumAsync(new List<string> { card.Item.Path });
            return;
        }
        if (await MoveToAlbumAsync(SelectedCards().Select(selected => selected.Item.Path).ToList()))
            StopSelecting();
    }

    async void Library_Drop(object? sender, DropEventArgs e)
    {
        if (Busy)
            return;

        e.Handled = true;
        var dropped = new List<string>();
        // Only storage items are read; any other drop leaves the list empty, and AddFilesAsync
        // then does nothing visible.
        var view = e.PlatformArgs?.DragEventArgs.DataView;
        if (view != null && view.Contains(StandardDataFormats.StorageItems))
        {
            foreach (var item in await view.GetStorageItemsAsync())
                dropped.Add(item.Path);
        }

        await AddFilesAsync(dropped);
    }

    /// <summary>
    /// Files and folders dropped on the library: folders are opened, the library's own files are
    /// imported, the rest encrypted, and what was written goes into the open album.
    /// </summary>
    async Task AddFilesAsync(IEnumerable<string> dropped)
    {
        if (Busy)
            return;

        // Captured before any await, so written files go to the album that was open at drop time.
        var album = _album;
        var files = new List<string>();
        var encrypted = new List<string>();
        var written = new List<string>();
        IsCopying = true;
        SetBusy(true);
        try
        {
            var subfolders = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            // Folders are walked recursively, skipping inaccessible ones and keeping only known
            // media or .lenc files in sorted order; plain paths are kept whatever their type.
            files.AddRange(dropped.SelectMany<string, string>(path => Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", subfolders).Where(file => MediaInfo.IsKnownMedia(file) || IsLenc(file)).Order()
                : new[] { path }));
            // The IsIxvalio checks run on the thread pool, away from the UI thread.
            encrypted.AddRange(await Task.Run(() => files.Where(file => IsLenc(file) && IsIxvalio(file)).ToList()));
            if (encrypted.Count > 0)
                await ImportAsync(encrypted, written);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Telemetry.Error(ex, "library");
            ShowStatus(ex.Message);
            return;
        }
        finally
        {
            SetBusy(false);
            IsCopying = false;
        }

        // This comes after the finally because EncryptFilesAsync returns at once while Busy is
        // set.
        await MoveIntoAlbumAsync(album, written);
        // Only imported files are removed, so .lenc files that fail IsIxvalio are encrypted like
        // any other file.
        await EncryptFilesAsync(files.Except(encrypted).ToList());
    }

    static bool IsLenc(string path) => Path.GetExtension(path).Equals(".lenc", StringComparison.OrdinalIgnoreCase);

    /// <summary>Encrypts files into the library on the encrypt page, then puts them in the open album.</summary>
    async Task EncryptFilesAsync(List<string> files)
    {
        if (Busy || files.Count == 0 || Window?.Page != this)
            return;

        var album = _album;
        var page = new EncryptPage(_folder, _password, files);
        _importing = true;
        SetBusy(true);
        try
        {
            await Navigation.PushModalAsync(page);
            // PushModalAsync returns once the page is shown; Finished is awaited to wait for the
            // encryption itself.
            await page.Finished;
        }
        finally
        {
            SetBusy(false);
            _importing = false;
        }
        if (page.Abandoned || Window?.Page != this)
            return;
        // The library is rescanned before the move so the newly written files are part of it.
        await RescanAsync();
        await MoveIntoAlbumAsync(album, page.Written);
    }

    /// <summary>
    /// BindableObject is abstract, so this empty subclass exists only to carry a BindingContext.
    /// </summary>
    sealed class BindableObjectStandIn : BindableObject
    {
    }
}

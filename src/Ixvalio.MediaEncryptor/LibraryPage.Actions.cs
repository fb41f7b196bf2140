/*
 * Handles the library page's user actions: opening a card into a chain of swipeable photo and
 * player pages, picking and range-picking cards, deleting and decrypting the selection, hover
 * previews of animated cards, locking, and busy and status display. OpenCard pushes one modal page
 * per item and reads back its Index and Move to choose the next item, sharing _preloads, _opening
 * and bxCover with the pages' Moving events. Selection lives in _selected (paths), _anchor and
 * _rangeKept; each picking method updates the cards' IsSelected flags and then calls
 * ShowSelection. Long operations bracket their work with SetBusy(true) and SetBusy(false) and
 * report through ShowStatus.
 */
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.System;
using Windows.UI.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.UI.Input;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using PointerEventArgs = Microsoft.Maui.Controls.PointerEventArgs;

namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage : ContentPage
{
    /// <summary>
    /// Items with no Info or an expired one only get a status message. The swipe list is the
    /// displayed cards minus damaged and expired ones; if the tapped card is not in that list it is
    /// opened alone at index 0.
    /// </summary>
    async void OpenCard(LibraryCard card)
    {
        var info = card.Item.Info;
        if (info == null) { ShowStatus(AppResources.Library_Damaged); return; }
        if (info.IsExpired) { ShowStatus(OpenFilePage.Expired(info)); return; }
        var files = (cvCards.ItemsSource as IEnumerable<LibraryCard> ?? [])
            .Where(shown => shown.Item.Info is { IsExpired: false }).ToList();
        var index = files.IndexOf(card);
        if (index < 0) { files = [card]; index = 0; }
        var items = files.Select(shown => shown.Item).ToList();
        var savedFrames = false;
        var swiping = true;
        var drag = 0;
        // Each call takes a new run number; the finally block resets shared state only if no later
        // OpenCard call has started, so a call that ends late cannot clear a newer call's preloads
        // or cover.
        var run = ++_run;
        _preloads.Clear();
        try
        {
            // The first pass always runs because swiping starts true; later passes go on only
            // while this page is still the window's page.
            while (swiping || Window?.Page == this)
            {
                var current = files[index].Item.Info!;
                if (current.IsExpired) { ShowStatus(OpenFilePage.Expired(current)); break; }
                if (current.Kind == MediaKind.Photo) PhotoPage.Preload(_preloads, items, index, _password);
                int move;
                try
                {
                        if (current.Kind == MediaKind.Photo)
                        {
                            var photo = new PhotoPage(items, index, _password, _preloads);
                            photo.Moving += (_, _) => MaybeShowCover(photo.Move);
                            // drag is the previous move, so the next page starts one width off to
                            // the side it was swiped from: a move of 1 gives TranslationX = Width,
                            // and the first page gets 0.
                            photo.Content.TranslationX = drag * Width;
                            _opening = true;
                            // Only the first page is pushed with animation, since swiping turns
                            // false after the first move.
                            await Navigation.PushModalAsync(photo, swiping);
                            // With &= the cover can only be hidden here, never shown; it stays
                            // visible only if the page is already closing with a nonzero move.
                            bxCover.IsVisible &= photo.IsClosing && photo.Move != 0;
                            _opening = photo.IsClosing;
                            await photo.Closed;
                            // If another page has replaced this one, the chain stops; the finally
                            // block still runs.
                            if (Window?.Page != this) return;
                            index = photo.Index; move = photo.Move;
                        }
                        else
                        {
                            var player = new PlayerPage(items, index, _password,
                                inLibrary: !current.ExpiresAt.HasValue, _preloads);
                            player.Moving += (_, _) => MaybeShowCover(player.Move);
                            player.Content.TranslationX = drag * Width;
                            _opening = true;
                            await Navigation.PushModalAsync(player, swiping);
                            bxCover.IsVisible &= player.IsClosing && player.Move != 0;
                            _opening = player.IsClosing;
                            await player.Closed;
                            if (Window?.Page != this) return;
                            // Covers chosen in the player are applied one at a time, with the page
                            // checked again before each await and covers skipped while busy.
                            foreach (var (by, bytes) in player.Covers)
                            {
                                if (Window?.Page != this) return;
                                if (!_busy) await SetCoverAsync(by, bytes);
                            }
                            // Frame saves from any player in the chain are collected so that a
                            // single rescan runs after the loop.
                            savedFrames |= player.SavedFrames;
                            index = player.Index; move = player.Move;
                        }
                }
                catch (Exception error)
                {
                    Telemetry.Error(error, "library");
                    ShowStatus(string.Format(CultureInfo.CurrentCulture, AppResources.Open_Failed, error.Message));
                    break;
                }
                // A move of 0 means the page was closed without swiping. Otherwise, for example,
                // index 3 and move -1 open item 2 next.
                if (move == 0) break;
                index += move;
                drag = move;
                swiping = false;
            }
            bxCover.IsVisible = false;
            if (savedFrames && !_busy && Window?.Page == this)
            {
                SetBusy(true);
                await RescanAsync();
                SetBusy(false);
            }
        }
        finally
        {
            if (run == _run)
            {
                bxCover.IsVisible = false;
                _preloads.Clear();
                _opening = false;
            }
        }
    }

    /// <summary>
    /// Reads the current thread's keyboard state at the moment of the call, returning whether
    /// Control and Shift are each held down.
    /// </summary>
    static (bool Control, bool Shift) HeldKeys(object? card)
    {
        bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
        return (Down(VirtualKey.Control), Down(VirtualKey.Shift));
    }

    void Select_Clicked(object? sender, EventArgs e)
    {
        if (Busy) return;
        _selecting = true;
        ShowSelection();
    }

    void SelectCancel_Clicked(object? sender, EventArgs e)
    {
        if (Busy) return;
        StopSelecting();
    }

    /// <summary>
    /// A range pick needs ItemsSource to be a List and both the anchor and the clicked card in it;
    /// otherwise the click toggles one card.
    /// </summary>
    void Pick(LibraryCard card, bool range)
    {
        _selecting = true;
        var cards = cvCards.ItemsSource as List<LibraryCard> ?? [];
        var anchor = cards.FindIndex(other => other.Item.Path == _anchor);
        var last = cards.IndexOf(card);
        if (range && anchor >= 0 && last >= 0)
        {
            // The base is rebuilt from the snapshot taken at the last single pick, minus anything
            // since deselected. With the anchor at 2, a click at 5 selects 2..5; a later range
            // click at 0 yields 0..2, not 0..5.
            _rangeKept.IntersectWith(_selected);
            _selected.Clear();
            _selected.UnionWith(_rangeKept);
            var start = Math.Min(anchor, last);
            _selected.UnionWith(cards.Slice(start, Math.Max(anchor, last) + 1 - start)
                .Select(other => other.Item.Path));
            // Every card is refreshed because a new range can also drop cards that the previous
            // range had added.
            foreach (var shown in _cards) shown.IsSelected = _selected.Contains(shown.Item.Path);
        }
        else
        {
            if (!_selected.Remove(card.Item.Path)) _selected.Add(card.Item.Path);
            card.IsSelected = _selected.Contains(card.Item.Path);
            _anchor = card.Item.Path;
            // A single pick moves the anchor to this card and snapshots the selection as the base
            // for later ranges.
            _rangeKept = [.._selected];
        }
        ShowSelection();
    }

    /// <summary>
    /// _asking is set while a dialog is awaited and cleared in finally, even if the dialog throws.
    /// </summary>
    async Task AskAsync(Task dialog)
    {
        _asking = true;
        try { await dialog; }
        finally { _asking = false; }
    }

    async Task<T> AskAsync<T>(Task<T> dialog)
    {
        _asking = true;
        try { return await dialog; }
        finally { _asking = false; }
    }

    void SelectAll_Clicked(object? sender, EventArgs e)
    {
        if (Busy) return;
        // Clearing affects only the displayed cards; selected paths outside the displayed list
        // stay in _selected.
        if (!AllShownSelected()) { SelectAll(); return; }
        foreach (var card in cvCards.ItemsSource as List<LibraryCard> ?? [])
        {
            card.IsSelected = false;
            _selected.Remove(card.Item.Path);
        }
        ShowSelection();
    }

    /// <summary>
    /// An empty or non-List source counts as not all selected, so the button then offers Select
    /// All.
    /// </summary>
    bool AllShownSelected() => cvCards.ItemsSource is List<LibraryCard> { Count: > 0 } cards && cards.All(card => card.IsSelected);

    void SelectAll()
    {
        _selecting = true;
        foreach (var card in cvCards.ItemsSource as List<LibraryCard> ?? [])
        {
            card.IsSelected = true;
            _selected.Add(card.Item.Path);
        }
        ShowSelection();
    }

    void Card_Loaded(object? sender, EventArgs e) { if (sender is View view) _cardViews.Add(view); }
    void Card_Unloaded(object? sender, EventArgs e) { if (sender is View view) _cardViews.Remove(view); }

    /// <summary>
    /// The pointer handlers are added with handledEventsToo set to true, so they still receive
    /// presses and moves that child elements have already handled. They are attached again on every
    /// handler change.
    /// </summary>
    void AttachMarquee() => cvCards.HandlerChanged += (_, _) =>
    {
        if (cvCards.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element) return;
        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(Marquee_Pressed), true);
        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(Marquee_Moved), true);
        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(Marquee_Released), true);
        element.AddHandler(Microsoft.UI.Xaml.UIElement.PointerCaptureLostEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(Marquee_CaptureLost), true);
    };

    void StopSelecting()
    {
        _selecting = false;
        _selected.Clear();
        _anchor = null;
        foreach (var card in _cards) card.IsSelected = false;
        ShowSelection();
    }

    void ShowSelection()
    {
        lbSelected.Text = string.Format(CultureInfo.CurrentCulture, AppResources.Library_Selected, _selected.Count);
        btSelectAll.Text = AllShownSelected() ? AppResources.Library_SelectNone : AppResources.Library_SelectAll;
        // Moving is enabled only when the index has at least one album name.
        btMoveSelected.IsEnabled = _index.Names.Count > 0;
        ShowSelectionBar();
        if (_phone) ShowTab();
    }

    void ShowSelectionBar()
    {
        flSelection.IsVisible = _selecting && !_albumsShown;
        btSelect.IsVisible = !_selecting && !_albumsShown;
    }

    /// <summary>
    /// Uses all loaded cards, in _cards order, not only those currently displayed.
    /// </summary>
    List<LibraryCard> SelectedCards() => _cards.Where(card => _selected.Contains(card.Item.Path)).ToList();

    async void MoveSelected_Clicked(object? sender, EventArgs e)
    {
        if (await MoveToAlbumAsync(SelectedCards().Select(card => card.Item.Path).ToList())) StopSelecting();
    }

    bool InSelection(LibraryCard card) => card.IsSelected;

    async void DeleteSelected_Clicked(object? sender, EventArgs e) => await DeleteAsync(SelectedCards());

    async Task DeleteAsync(List<LibraryCard> cards)
    {
        if (Busy || cards.Count == 0) return;
        var title = cards.Count == 1
            ? string.Format(CultureInfo.CurrentCulture, AppResources.Library_DeleteOne, cards[0].Name)
            : string.Format(CultureInfo.CurrentCulture, AppResources.Library_DeleteMany, cards.Count);
        // Busy and the window's page are checked again after the dialog, since either can change
        // while it is open.
        if (!await AskAsync(DisplayAlertAsync(title, AppResources.Library_DeleteText, AppResources.Library_Delete, AppResources.Library_AlbumCancel))
            || Busy || Window?.Page != this) return;
        var deleted = new HashSet<string>();
        string? error = null;
        SetBusy(true);
        try
        {
            // Files are deleted on a worker thread. IO and access failures are logged and only the
            // first message is kept; other exception types propagate.
            await Task.Run(() =>
            {
                foreach (var card in cards)
                {
                    try
                    {
                        File.Delete(card.Item.Path);
                        deleted.Add(card.Item.Path);
                    }
                    catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                    {
                        Telemetry.Error(failure, "library");
                        error ??= failure.Message;
                    }
                }
            });
        }
        finally { SetBusy(false); }
        var chosen = _selected.Count;
        _selected.ExceptWith(deleted);
        // If the deletion emptied a non-empty selection, selection mode ends.
        if (chosen > 0 && _selected.Count == 0) StopSelecting();
        SetItems(_items.Where(item => !deleted.Contains(item.Path)).ToList());
        if (!_indexReady && deleted.Count > 0) await LoadIndexAsync();
        var result = string.Format(CultureInfo.CurrentCulture, AppResources.Library_Deleted, deleted.Count);
        ShowStatus(error == null ? result
            : string.Format(CultureInfo.CurrentCulture, AppResources.Library_DeletedWithError, result, error));
        // Deleted paths are dropped from the index and it is saved only if the index is ready, not
        // busy, and the page is still shown.
        if (_indexReady && deleted.Count > 0 && !_busy && Window?.Page == this)
        {
            foreach (var deletedPath in deleted) _index.Forget(deletedPath);
            await SaveIndexAsync();
        }
    }

    async void DecryptSelected_Clicked(object? sender, EventArgs e)
    {
        var picked = SelectedCards();
        // Only items without an expiry are decrypted; the rest, including cards with no Info, are
        // reported as skipped.
        var files = picked.Where(card => card.Item.Info is { ExpiresAt: null }).ToList();
        if (Busy || picked.Count == 0) return;
        var done = 0;
        string? saved = null, error = null;
        SetBusy(true);
        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var path = files[i].Item.Path;
                var info = files[i].Item.Info!;
                ShowStatus(string.Format(CultureInfo.CurrentCulture, AppResources.Library_DecryptingMany,
                    i + 1, files.Count, info.OriginalFileName));
                var at = i;
                // Overall progress spreads each file over an equal share: file 2 of 4 at 50% gives
                // (1 + 0.5) / 4 = 0.375.
                var progress = new Progress<double>(value => pbProgress.Progress = (at + value) / files.Count);
                try
                {
                    path = await Downloads.SaveAsync(info.OriginalFileName,
                        output => MediaFileEncryptor.DecryptAsync(path, output, _password, progress));
                    // saved ends up as the last file written, and the summary names that file.
                    saved = path;
                    done++;
                }
                catch (Exception failure)
                {
                    Telemetry.Error(failure, "decrypt");
                    error ??= string.Format(CultureInfo.CurrentCulture, AppResources.Library_DecryptFailed,
                        info.OriginalFileName, LibraryCard.Describe(failure));
                }
            }
        }
        finally { SetBusy(false); }
        StopSelecting();
        var result = saved == null ? ""
            : string.Format(CultureInfo.CurrentCulture, AppResources.Library_DecryptedMany, done, files.Count, saved);
        var skipped = files.Count < picked.Count
            ? string.Format(CultureInfo.CurrentCulture, AppResources.Library_DecryptSkipped, picked.Count - files.Count)
            : null;
        // Empty parts are dropped, so a run with no saves shows only the error and skip text.
        ShowStatus(string.Join(" ", new[] { result, error, skipped }.Where(part => !string.IsNullOrEmpty(part))));
    }

    void Card_PointerEntered(object? sender, PointerEventArgs e)
    {
        // Only animated cards preview. The 500 ms timer is created once and reused; the first
        // frame advances at once, without waiting for a tick.
        if ((sender as BindableObject)?.BindingContext is not LibraryCard card || !card.IsAnimated) return;
        _hovered = card;
        if (_hoverTimer == null)
        {
            _hoverTimer = Dispatcher.CreateTimer();
            _hoverTimer.Interval = TimeSpan.FromMilliseconds(500);
            _hoverTimer.Tick += NextPreview;
        }
        card.NextFrame();
        _hoverTimer.Start();
    }

    void Card_PointerExited(object? sender, PointerEventArgs e)
    {
        _hoverTimer?.Stop();
        // The card that was hovered goes back to its first frame.
        _hovered?.ShowFrame(0);
        _hovered = null;
    }

    void Lock_Clicked(object? sender, EventArgs e)
    {
        // While busy, locking is allowed only during a copy.
        if (Busy && !IsCopying) return;
        Lock();
    }

    /// <summary>
    /// Disposes the cards and the password before the unlock page replaces this one; the page
    /// cannot use the password afterwards.
    /// </summary>
    internal void Lock()
    {
        AppLock.Locked();
        _preloads.Clear();
        foreach (var card in _cards) card.Dispose();
        _password.Dispose();
        Window!.Page = new UnlockPage();
    }

    void SecondPassword_Clicked(object? sender, EventArgs e) => OpenSecondPassword();

    internal bool CanSwitchPassword => !Busy && Window?.Page == this;

    internal void OpenSecondPassword()
    {
        if (CanSwitchPassword) Window!.Page = new UnlockPage(firstRun: true, second: true, back: this);
    }

    /// <summary>
    /// Does the same cleanup as Lock but leaves navigation to the caller.
    /// </summary>
    public void ForgetPassword()
    {
        _preloads.Clear();
        foreach (var card in _cards) card.Dispose();
        _password.Dispose();
    }

    async void ChangeFolder_Clicked(object? sender, EventArgs e)
    {
        // Choosing the current folder again, ignoring case, does nothing. Busy and the window's
        // page are checked again after the picker returns.
        if (Busy || await LibraryFolder.PickAsync(Window!) is not { } folder
            || string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase)
            || Busy || Window?.Page != this) return;
        LibraryFolder.Set(folder);
        Lock();
    }

    async void Help_Clicked(object? sender, EventArgs e)
    {
        // Ignored while a card is opening, a copy or import is running, or any modal page is open.
        if (_opening || IsCopying || _importing || Navigation.ModalStack.Count > 0) return;
        await Navigation.PushModalAsync(new HelpPage());
    }

    async void Camera_Clicked(object? sender, EventArgs e)
    {
        if (Busy || Navigation.ModalStack.Count > 0) return;
        try
        {
            // The album is captured before the camera opens, so written files go to the album that
            // was active when the camera started.
            var album = _album;
            var page = new CameraPage(_folder, _password);
            await Navigation.PushModalAsync(page);
            await page.Closed;
            await RescanAsync();
            await MoveIntoAlbumAsync(album, page.Written);
            var path = page.Open;
            if (path == null || Busy || Navigation.ModalStack.Count != 0 || Window?.Page != this) return;
            // The file chosen in the camera is opened only after the rescan has produced its card,
            // and only if nothing else took over in the meantime.
            if (_cards.FirstOrDefault(card => card.Item.Path == path) is { } card) OpenCard(card);
        }
        catch (Exception error)
        {
            Telemetry.Error(error, "camera");
            ShowStatus(error.Message);
        }
    }

    async void Settings_Clicked(object? sender, EventArgs e)
    {
        if (_opening || IsCopying || _importing || Navigation.ModalStack.Count > 0) return;
        // The settings page receives this page only on a phone.
        await Navigation.PushModalAsync(new SettingsPage(_phone ? this : null));
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        btEncryptEmpty.IsEnabled = btEncrypt.IsEnabled = btLock.IsEnabled = !busy;
        pbProgress.IsVisible = busy;
        // Progress is reset to 0 both when busy starts and when it ends.
        pbProgress.Progress = 0;
        BusyChanged?.Invoke();
        if (_phone) ShowTab();
    }

    internal event Action? BusyChanged;

    void ShowStatus(string text)
    {
        lbStatus.Text = text;
        lbStatus.IsVisible = !string.IsNullOrEmpty(text);
        if (_phone) ShowTab();
    }

    /// <summary>
    /// Columns are the width divided by the tile width, rounded down: a width of 2.5 tiles gives 2
    /// on desktop but 3 on a phone, because of the minimum of 3 there.
    /// </summary>
    void Cards_SizeChanged(object? sender, EventArgs e)
        => glCards.Span = _phone
            ? Math.Max(3, (int)(cvCards.Width / PhoneTileWidth))
            : Math.Max(1, (int)(cvCards.Width / CardWidth));
}

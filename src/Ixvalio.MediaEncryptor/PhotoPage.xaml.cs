using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Ixvalio.MediaEncryptor.Core;
using Strings = Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

/// <summary>The gallery: the current photo in the middle, with the files around it always ready.</summary>
public partial class PhotoPage : ContentPage
{
    readonly IReadOnlyList<LibraryItem> _files;
    readonly LibraryPassword _password;
    /// <summary>
    /// Decrypt tasks keyed by encrypted path. A dictionary passed in by the caller is shared, so
    /// work started there is reused here.
    /// </summary>
    readonly Dictionary<string, Task<byte[]>> _preloads;
    readonly TaskCompletionSource _closed = new();
    readonly bool _phone = DeviceInfo.Idiom == DeviceIdiom.Phone;
    /// <summary>Three slots - the photo before, the shown one, the one after - moved around without extra loading.</summary>
    Image[] _views;
    int _index;
    /// <summary>
    /// While a slide runs, the animation owns the slots' positions, and MoveTo and
    /// Photos_SizeChanged leave them alone.
    /// </summary>
    bool _started, _closing, _sliding;
    /// <summary>Which file each slot is currently showing.</summary>
    readonly Dictionary<Image, int> _wanted = new();

    public Task Closed => _closed.Task;

    /// <summary>Which way the last move went: -1 back, 1 forward, 0 for a direct close.</summary>
    public int Move { get; private set; }

    /// <summary>The photo that ended up being shown.</summary>
    public int Index => _index;

    public event EventHandler? Moving;

    internal bool IsClosing => _closing;

    public PhotoPage(IReadOnlyList<LibraryItem> files, int index, LibraryPassword password,
        Dictionary<string, Task<byte[]>>? preloads = null)
    {
        InitializeComponent();
        // Slot i shows file _index + i - 1; MoveTo reorders this array instead of reloading.
        _views = [imPrevious, imPhoto, imNext];
        PageKeys.OnEscape(this, () => SendBackButtonPressed());
        PageKeys.OnKey(this, KeyAction.PreviousFile, () => MoveTo(-1));
        PageKeys.OnKey(this, KeyAction.NextFile, () => MoveTo(1));
        PageKeys.OnKey(this, KeyAction.Boss, () => AppLock.Boss(Window));
        _files = files;
        _index = index;
        _password = password;
        _preloads = preloads ?? [];
        btPrevFile.IsVisible = btNextFile.IsVisible = files.Count > 1 && !_phone;
        KeyBindings.SetTip(btPrevFile, Strings.AppResources.Player_PreviousFile, KeyAction.PreviousFile);
        KeyBindings.SetTip(btNextFile, Strings.AppResources.Player_NextFile, KeyAction.NextFile);
        if (_phone)
        {
            // The whole screen is the photo: the bar floats on top and the other files are swipes away.
            Grid.SetRow(grPhotos, 0);
            Grid.SetRowSpan(grPhotos, 2);
            grPhotos.Margin = 0;
            grTop.ZIndex = 1;
            grTop.InputTransparent = true;
            grTop.CascadeInputTransparent = false;
            grTop.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#80000000");
        }
        // -1 marks a slot as empty. It already matches the slot before file 0, which is fine,
        // since nothing goes there.
        for (var i = 0; i < 3; i++) _wanted[_views[i]] = -1;
        ShowFile();
    }

    /// <summary>Keeps the three nearest photos loaded - decrypting one whole takes a noticeable moment.</summary>
    static internal void Preload(Dictionary<string, Task<byte[]>> preloads, IReadOnlyList<LibraryItem> files, int index, LibraryPassword password)
    {
        // What is needed now - the file itself, then the one on each side, if they are photos.
        var near = new[] { index - 1, index, index + 1 }
            .Where(i => IsPhoto(files, i)).Select(i => files[i].Path).ToList();
        // The rest is let go - decrypted pictures are heavy - and a failed task too, so that it is tried again.
        foreach (var path in preloads.Where(pair => !near.Contains(pair.Key) || pair.Value.IsFaulted).Select(pair => pair.Key).ToList())
            preloads.Remove(path);
        // What is missing is started in advance.
        foreach (var path in near.Where(path => !preloads.ContainsKey(path)))
            preloads[path] = LoadAsync(path, password);
    }

    /// <summary>Whether the index lies within the list and holds a photo that has not expired.</summary>
    static bool IsPhoto(IReadOnlyList<LibraryItem> files, int index)
    {
        if (index >= 0 && index < files.Count)
        {
            var info = files[index].Info;
            // Info can be null; such files are treated like expired ones, as not photos.
            return info != null && info.Kind == MediaKind.Photo && !info.IsExpired;
        }
        return false;
    }

    /// <summary>Puts the three slots onto the files around the shown one, and loads the ones that are new.</summary>
    void ShowFile()
    {
        // Without Info, the bare file name is shown.
        lbName.Text = _files[_index].Info?.OriginalFileName ?? Path.GetFileName(_files[_index].Path);
        SemanticProperties.SetDescription(_views[1], lbName.Text);
        btPrevFile.IsEnabled = _index > 0;
        btNextFile.IsEnabled = _index < _files.Count - 1;
        // Runs before Fill, because Fill only uses tasks already in _preloads.
        Preload(_preloads, _files, _index, _password);
        for (var i = 0; i < 3; i++)
            if (_wanted[_views[i]] != _index + i - 1) Fill(_views[i], _index + i - 1);
        Place();
    }

    /// <summary>Shows a file in a slot once it is decrypted, unless the slot has been given another one meanwhile.</summary>
    async void Fill(Image view, int index)
    {
        // Set before the await, so a later Fill of the same slot makes this one drop its result.
        _wanted[view] = index;
        // Cleared so the slot never shows the previous file while the new one decrypts.
        view.Source = null;
        if (!IsPhoto(_files, index) || !_preloads.TryGetValue(_files[index].Path, out var preloaded)) return;
        try
        {
            var data = await preloaded;
            // The slot may have been reassigned, or the page closed, while decrypting.
            if (_wanted[view] == index && !_closing && Navigation.ModalStack.Contains(this))
                view.Source = ImageSource.FromStream(() => new MemoryStream(data));
        }
        catch (Exception)
        {
            // The shown photo says it could not be opened - one empty slot around it is no reason to.
        }
    }

    /// <summary>The photo on screen is the one that counts - it is shown once decrypted.</summary>
    async Task ShowCurrentAsync()
    {
        var index = _index;
        var path = _files[index].Path;
        // The shown file is loaded even if Preload skipped it.
        var preloaded = _preloads.GetValueOrDefault(path) ?? (_preloads[path] = LoadAsync(path, _password));
        aiBusy.IsRunning = aiBusy.IsVisible = !preloaded.IsCompleted;
        try
        {
            var data = await preloaded;
            // Fill may already have put the picture in.
            if (_index == index && _views[1].Source == null)
            {
                // Recorded so the next ShowFile does not refill the middle slot.
                _wanted[_views[1]] = index;
                _views[1].Source = ImageSource.FromStream(() => new MemoryStream(data));
            }
            if (_index == index && !_closing && Navigation.ModalStack.Contains(this))
                Telemetry.Track("file_played", ("type", "photo"));
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "playback");
            if (_index == index) lbName.Text = LibraryCard.Describe(ex);
        }
        finally
        {
            // After a move the spinner belongs to the newer ShowCurrentAsync.
            if (_index == index) aiBusy.IsRunning = aiBusy.IsVisible = false;
        }
    }

    /// <summary>Lines the slots up side by side, with only the middle one reachable for screen readers.</summary>
    void Place()
    {
        for (var i = 0; i < 3; i++)
        {
            // With a width of 400 the slots sit at -400, 0 and 400.
            _views[i].TranslationX = (i - 1) * grPhotos.Width;
            AutomationProperties.SetIsInAccessibleTree(_views[i], i == 1);
        }
    }

    void Photos_SizeChanged(object sender, EventArgs e)
    {
        // During a slide the animation owns TranslationX; ShowFile places the slots afterwards.
        if (!_sliding) Place();
    }

    /// <summary>Decrypts a whole file into memory in the background.</summary>
    static internal Task<byte[]> LoadAsync(string path, LibraryPassword password) =>
        Task.Run(() =>
        {
            using var stream = new EncryptedMediaStream(path, password);
            using var memory = new MemoryStream((int)stream.Length);
            stream.CopyTo(memory);
            // A truncated file reads short without an error. Throwing faults the task, so Preload
            // drops it and tries again.
            if (stream.IsCutShort) throw new InvalidDataException();
            return memory.ToArray();
        });

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs again when a modal above closes; loading starts only once.
        if (_started) return;
        _started = true;
        if (Content.TranslationX != 0)
            _ = Content.TranslateToAsync(0, 0, 160, Easing.CubicOut);
        await ShowCurrentAsync();
    }

    async void Back_Clicked(object sender, EventArgs e)
    {
        if (_closing) return;
        // Another modal is on top, so nothing closes, and the pending direction is cleared.
        if (Navigation.ModalStack.LastOrDefault() != this)
        {
            Move = 0;
            return;
        }
        // Set before any await, so repeated presses do nothing.
        _closing = true;
        if (Move != 0)
        {
            // Slides away opposite to the step: forward moves the content left.
            await Content.TranslateToAsync(-Move * Width, 0, 120, Easing.CubicIn);
            if (Navigation.ModalStack.LastOrDefault() != this) return;
        }
        Moving?.Invoke(this, EventArgs.Empty);
        // Animated only for a direct close; a move has already slid.
        await Navigation.PopModalAsync(Move == 0);
        // Closed completes only after this page has actually been popped.
        _closed.TrySetResult();
    }

    internal Task CloseAsync()
    {
        Back_Clicked(this, EventArgs.Empty);
        return Closed;
    }

    /// <summary>Slides to the photo one step away; any other kind of file closes the page for the caller to open.</summary>
    async void MoveTo(int step)
    {
        var target = _index + step;
        if (_closing || _sliding || target < 0 || target >= _files.Count) return;
        if (!IsPhoto(_files, target))
        {
            Move = step;
            Back_Clicked(this, EventArgs.Empty);
            return;
        }
        _sliding = true;
        // Moved first, so a ShowCurrentAsync still running for the old index drops its result.
        _index = target;
        var views = _views;
        await Task.WhenAll(views.Select((view, slot) =>
            view.TranslateToAsync((slot - 1 - step) * grPhotos.Width, 0, 200, Easing.CubicOut)));
        // A close during the slide leaves _sliding set, which keeps further moves blocked.
        if (_closing || !Navigation.ModalStack.Contains(this)) return;
        // Forward: the shown slot becomes "before", "after" becomes shown, and the old "before"
        // becomes the new "after", which ShowFile refills.
        _views = step > 0 ? [views[1], views[2], views[0]] : [views[2], views[0], views[1]];
        _sliding = false;
        ShowFile();
        await ShowCurrentAsync();
    }

    void PrevFile_Clicked(object sender, EventArgs e) => MoveTo(-1);

    void Photo_SwipedLeft(object sender, SwipedEventArgs e)
    {
        // Swipes count only on phones; desktops use the buttons and keys.
        if (_phone) MoveTo(1);
    }

    void Photo_SwipedRight(object sender, SwipedEventArgs e)
    {
        if (_phone) MoveTo(-1);
    }

    void Photo_SwipedDown(object sender, SwipedEventArgs e)
    {
        if (_phone) Back_Clicked(this, EventArgs.Empty);
    }

    void Photo_Tapped(object sender, TappedEventArgs e)
    {
        if (_phone) grTop.IsVisible = !grTop.IsVisible;
    }

    void NextFile_Clicked(object sender, EventArgs e) => MoveTo(1);

    protected override bool OnBackButtonPressed()
    {
        Back_Clicked(this, EventArgs.Empty);
        // Returning true keeps the default back handling; Back_Clicked closes the page instead.
        return true;
    }
}

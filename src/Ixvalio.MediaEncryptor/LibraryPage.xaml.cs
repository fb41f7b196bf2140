using System.Diagnostics.CodeAnalysis;
using System.IO;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Ixvalio.MediaEncryptor;

/// <summary>The user's library.</summary>
[SuppressMessage("Maintainability", "CA1506", Justification = "MAUI page")]
public partial class LibraryPage : ContentPage
{
    /// <summary>A card's width.</summary>
    private const double CardWidth = 236;

    /// <summary>A tile's width on a phone.</summary>
    private const double PhoneTileWidth = 130;

    /// <summary>The folder.</summary>
    private readonly string _folder;

    /// <summary>The vault's password.</summary>
    private readonly LibraryPassword _password;

    /// <summary>The albums; empty until the folder's index is decrypted.</summary>
    private LibraryIndex _index = new();

    /// <summary>Every item the folder holds.</summary>
    private List<LibraryItem> _items = [];

    /// <summary>The kind to show; <c>null</c> is every item.</summary>
    private MediaKind? _kind;

    private bool _busy;
    private bool _opening;
    private int _run;
    private bool _indexReady;
    private Task _loading;
    private string _album;
    /// <summary>Preloads in flight, by path.</summary>
    private readonly Dictionary<string, Task<byte[]>> _preloads = [];

    private IDispatcherTimer _hoverTimer;
    private List<LibraryCard> _cards = [];
    private LibraryCard _hovered;

    /// <summary>Whether the album page is shown.</summary>
    private bool _albumsShown;

    /// <summary>Whether select mode is on.</summary>
    private bool _selecting;
    private readonly bool _phone = DeviceInfo.Idiom == DeviceIdiom.Phone;
    private readonly HashSet<string> _selected = [];

    /// <summary>The items kept between selecting from the <see cref="_anchor"/> and now.</summary>
    private HashSet<string> _rangeKept = [];
    private string _anchor;

    /// <summary>Whether a dialog is waiting for an answer.</summary>
    private bool _asking;
    private Button _sortButton;

    /// <summary>What the bar shows in it: its icon, and the label under it.</summary>
    private (Image, Label) _libraryTab;
    private (Image, Label) _albumsTab;
    private Button _searchButton;

    /// <summary>The cards' views shown.</summary>
    private readonly HashSet<View> _cardViews = [];

    /// <summary>Whether files are being moved in.</summary>
    private bool _importing;
    /// <summary>How far the pointer moves before a press becomes a drag.</summary>
    private const double DragStart = 6;
    /// <summary>Where the pointer was pressed while cards are selected.</summary>
    private Point? _dragFrom;

    /// <summary>Whether the press has become a drag of the selection.</summary>
    private bool _dragging;

    /// <summary>The cards a drag covers now.</summary>
    private HashSet<string> _dragKept = [];

    public LibraryPage(string folder, LibraryPassword password, List<LibraryItem> items,
      IReadOnlyList<DateTimeOffset> missed = null)
    {
      InitializeComponent();
      // One template serves both the card grid and the phone tiles' PhoneTile resource.
      Resources["PhoneTile"] = cvCards.ItemTemplate = CreateLibraryCardTemplate();
      if (_phone) LayOutForPhone();
      if (missed is { Count: > 0 })
      {
        // The handler removes itself, so the alert shows on the first Appearing only. BeginInvoke
        // runs it after Appearing returns.
        EventHandler once = null;
        once = (_, _) =>
        {
          Appearing -= once;
          MainThread.BeginInvokeOnMainThread(() => { LoginJournalAlert.MaybeShow(this, missed); });
        };
        Appearing += once;
      }
      _folder = folder;
      _password = password;
      lbTitle.Text = lbFolderName.Text = LibraryFolder.IsDesktop ? LibraryFolder.NameOf(folder) : AppResources.Library_Title;
      lbFolderPath.Text = folder;
      pkSort.ItemsSource = new[] { AppResources.Library_SortNewest, AppResources.Library_SortName, AppResources.Library_SortDuration, AppResources.Library_SortSize };
      pkSort.SelectedIndex = 0;
      lbSavedTo.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.Empty_SavedTo, folder);
      lbDropHint.IsVisible = btChangeFolderEmpty.IsVisible = pnFolder.IsVisible = lbSavedTo.IsVisible = LibraryFolder.IsDesktop;
      ShowFree();
      // The cards are first built with the empty index. LoadIndexAsync rebuilds them once albums
      // and covers are decrypted.
      SetItems(items);
      // Not awaited. The expected load errors are caught inside and shown as a status.
      _ = LoadIndexAsync();
      PageKeys.OnKey(this, KeyAction.Boss, () => { LockNowAsync(); });
      PageKeys.OnEscape(this, () => { EscapePressed(); });
      PageKeys.OnSelectAll(this, SelectAll);
      AttachMarquee();
      // The page subscribes to Purchases.Changed only while loaded. ShowFree runs again here in
      // case Pro changed while the page was unloaded.
      Loaded += (_, _) => { Purchases.Changed += ShowFree; ShowFree(); if (LibraryFolder.IsDesktop) DesktopFeatures.AttachDrop(this, AddFilesAsync); };
      Unloaded += (_, _) =>
      {
        Purchases.Changed -= ShowFree;
        if (_searchButton != null) DesktopFeatures.DetachCtrlF(_searchButton);
      };
    }

    /// <summary>Whether the folder is shown free, until Pro is bought.</summary>
    private void ShowFree() { bdFree.IsVisible = !Purchases.IsPro; }

    /// <summary>The lock key: locks at once, as it does on the other pages.</summary>
    private Task LockNowAsync()
    {
      AppLock.Boss(Window);
      return Task.CompletedTask;
    }

    /// <summary>Escape: leaves the selection or the albums page, else closes the search.</summary>
    private void EscapePressed()
    {
      if (_selecting || _albumsShown) OnBackButtonPressed();
      else { edSearch.Text = string.Empty; edSearch.Unfocus(); }
    }

    /// <summary>Opens the Pro page, with the button disabled while it is shown.</summary>
    private async void Free_Clicked(object sender, EventArgs e)
    {
      bdFree.IsEnabled = false;
      await ProPage.ShowAsync(this);
      // The button is re-enabled only after the Pro page has closed.
      bdFree.IsEnabled = true;
    }

    /// <summary>Whether a job is running; leaving is locked while it is.</summary>
    internal bool IsJobRunning { get { return _busy; } }

    /// <summary>Whether an item is opening; leaving is locked while it is.</summary>
    internal bool IsOpening { get { return _opening; } }

    /// <summary>Whether items are copied in; leaving is locked while they are.</summary>
    internal bool IsCopying { get; private set; }

    /// <summary>Whether the page is held still: a job running or an item opening.</summary>
    private bool Busy { get { return _busy || _opening; } }

    /// <summary>Decrypts the folder's index off the main thread.</summary>
    /// <remarks>Calls made while a decryption is in flight share it.</remarks>
    private Task LoadIndexAsync()
    {
      // Concurrent callers share one decryption. _loading is cleared when it ends, so a later call
      // decrypts again.
      return _loading ?? (_loading = LoadIndexCoreAsync());
    }

    private async Task LoadIndexCoreAsync()
    {
      try
      {
        _index = await Task.Run(() => LibraryIndex.Load(_folder, _password));
        _indexReady = true;
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
      {
        // After a failure the index is empty and not ready, so album actions stay off until a load
        // succeeds.
        _index = new LibraryIndex();
        _indexReady = false;
        ShowStatus(AppResources.Library_AlbumsUnreadable);
      }
      finally { _loading = null; }
      // An open album that is no longer in the index falls back to all files.
      if (_album != null && !_index.Names.Contains(_album)) _album = null;
      BuildCards();
      ShowCards();
    }

    /// <summary>Lists the albums, all files first, in the sidebar and, on a phone, as tiles with a plus last.</summary>
    private void ShowAlbums()
    {
      pnAlbums.Children.Clear();
      grAlbumTiles.Children.Clear();
      grAlbumTiles.RowDefinitions.Clear();
      // The null entry comes first and stands for all files.
      string[] albums = [null, .. _index.Names];
      for (var i = 0; i < albums.Length; i++)
      {
        var album = albums[i];
        var current = album == _album;
        var name = album ?? AppResources.Library_AllFiles;
        var count = _cards.Count(card => album == null || _index.AlbumOf(card.Item.Path) == album).ToString(System.Globalization.CultureInfo.CurrentCulture);
        var info = album == null
          ? string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.Library_AllFilesDescription, count)
          : string.Format(System.Globalization.CultureInfo.CurrentCulture, AppResources.Library_AlbumDescription, name, count);
        var rows = new Grid { ColumnDefinitions = Columns(GridLength.Auto, GridLength.Star, GridLength.Auto), ColumnSpacing = 10, Padding = 6 };
        rows.Add(AlbumCover(album, 36, 7), 0);
        rows.Add(new Label { Text = name, FontSize = 14,
          FontFamily = current ? "OpenSansSemibold" : null, TextColor = Res("TextPrimary"),
          VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation }, 1);
        rows.Add(new Label { Text = count, FontSize = 12, TextColor = Res("TextMuted"),
          VerticalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 4, 0) }, 2);
        var row = new Border { Content = rows, StrokeThickness = 0,
          StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
          BackgroundColor = current ? Res("Selected") : Colors.Transparent };
        // The tap goes through SwitchPage, which ignores it while Busy.
        pnAlbums.Children.Add(Tappable(row, info, () => { SwitchPage(ShowAlbum, album); }, radius: 10));
        if (_phone) AddAlbumTile(i, Tappable(new VerticalStackLayout { Spacing = 4,
          Children = { AlbumCover(album, -1, 14), new Label { Text = name, FontSize = 15,
            FontFamily = "OpenSansSemibold", TextColor = Res("TextPrimary"), LineBreakMode = LineBreakMode.TailTruncation },
            new Label { Text = count, FontSize = 12, TextColor = Res("TextMuted") } } }, info,
          () => { SwitchPage(ShowAlbum, album); }));
      }
      if (_phone)
      {
        var plus = new VerticalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center,
          Children = { new Image { Source = "plus.png", WidthRequest = 30, HeightRequest = 30,
            HorizontalOptions = LayoutOptions.Center },
            new Label { Text = AppResources.Library_NewAlbum, FontSize = 14, TextColor = Res("TextMuted"),
              HorizontalOptions = LayoutOptions.Center } }
        };
        // The plus tile takes the slot after the last album; for example, with three albums plus
        // all files it lands in index 4, column 0, row 2.
        AddAlbumTile(albums.Length, Tappable(new Border
        {
          Content = plus,
          HeightRequest = 165,
          VerticalOptions = LayoutOptions.Start,
          Stroke = Res("Outline"),
          StrokeThickness = 1.5,
          StrokeDashArray = [4, 3],
          StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
        }, AppResources.Library_NewAlbum, () => { NewAlbum_Clicked(this, EventArgs.Empty); }, 14));
      }
    }

    /// <summary>Leaves the albums, in the sidebar or the phone's tiles, for the page <paramref name="show"/> shows.</summary>
    private void SwitchPage(Action<string> show, string album)
    {
      if (Busy) return;
      _albumsShown = false;
      show(album);
    }

    /// <summary>Shows an album's cards; <c>null</c> is all files.</summary>
    private void ShowAlbum(string album)
    {
      _album = album;
      ShowAlbums();
      ShowCards();
    }

    /// <summary>Puts a tile in its slot, two to a row.</summary>
    private void AddAlbumTile(int index, View tile)
    {
      // A row is added at each even index. Index 5, for example, goes to column 1, row 2.
      if (index % 2 == 0) grAlbumTiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
      grAlbumTiles.Add(tile, index % 2, index / 2);
    }

    /// <summary>An album's cover: its newest file, or for all files up to four of the newest, two to a row.</summary>
    /// <remarks>A size of -1 uses its parent tile's width.</remarks>
    private Border AlbumCover(string album, double size, double radius)
    {
      // Only cards with thumbnails count, newest first: up to four for all files, one for an
      // album.
      var thumbnails = _cards
        .Where(card => card.HasThumbnail && (album == null || _index.AlbumOf(card.Item.Path) == album))
        .OrderByDescending(card => card.Item.Info?.EncryptedAt ?? DateTimeOffset.MinValue)
        .Take(album == null ? 4 : 1)
        .Select(card => card.Thumbnail)
        .ToList();
      var cover = new Grid { BackgroundColor = Res("Secondary"), ColumnSpacing = 2, RowSpacing = 2 };
      // A single thumbnail fills the whole cover, with no two-by-two split.
      if (thumbnails.Count > 1)
      {
        cover.ColumnDefinitions = Columns(GridLength.Star, GridLength.Star);
        cover.RowDefinitions = [new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Star)];
      }
      for (var i = 0; i < thumbnails.Count; i++)
        cover.Add(new Image { Source = thumbnails[i], Aspect = Aspect.AspectFill }, i % 2, i / 2);
      return new Border { Content = cover, StrokeThickness = 0,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = radius },
        WidthRequest = size, HeightRequest = size > 0 ? size : 165 };
    }

    /// <summary>A view made tappable, with its role and what it does named.</summary>
    private static View Tappable(View view, string description, Action tapped, int radius = 0)
    {
      // A transparent button laid over the view gives one tap target and one description. The view
      // itself is removed from the accessibility tree.
      var button = new Button { BackgroundColor = Colors.Transparent, BorderWidth = 0,
        Padding = 0, CornerRadius = radius };
      SemanticProperties.SetDescription(button, description);
      button.Clicked += (_, _) => { tapped(); };
      AutomationProperties.SetExcludedWithChildren(view, true);
      AutomationProperties.SetIsInAccessibleTree(view, false);
      // The grid copies the view's vertical options, so wrapping it does not change where it sits.
      var stacked = new Grid { VerticalOptions = view.VerticalOptions };
      stacked.Children.Add(view);
      stacked.Children.Add(button);
      return stacked;
    }

    /// <summary>Looks up one of the app's colour resources.</summary>
    private static Color Res(string key) { return (Color)Microsoft.Maui.Controls.Application.Current.Resources[key]; }
}

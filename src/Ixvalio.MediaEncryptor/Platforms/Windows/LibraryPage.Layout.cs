using System;
using System.Collections.Generic;
using System.Linq;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using DependencyObject = Microsoft.UI.Xaml.DependencyObject;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using UIElement = Microsoft.UI.Xaml.UIElement;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using Rect = Windows.Foundation.Rect;

namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage
{
/// <summary>

/// Lays the page out for a phone, like the Android library: title, select, search and lock share a row,

/// the folder filters and sort sit in a row below it, the tiles fill the width and a tab bar runs along the bottom.

/// </summary>

private void LayOutForPhone()

{

grMain.Padding = new Thickness(16, 16, 16, 0);

// The header's views are moved into new containers below, and a view can have only one parent.
grMain.Remove(flHeader);

flHeader.Clear();

foreach (var element in new View[]

{ stTitle, edSearch, pkSort, btLock, btEncrypt, btSelect })

{

element.Margin = new Thickness(0);

}

_searchButton = new Button

{

ImageSource = "search.png",

WidthRequest = 44, HeightRequest = 44,

Padding = 0,

BackgroundColor = Colors.Transparent,

BorderWidth = 0,

};

SemanticProperties.SetDescription(_searchButton, AppResources.Library_Search);

_searchButton.Clicked += (_, _) =>

{

edSearch.IsVisible = true;

// Dispatched so the focus call runs after the entry has become visible.
Dispatcher.Dispatch(() => edSearch.Focus());
};

// ShowTab hides the search box again once it loses focus and is empty.
edSearch.Unfocused += (_, _) => ShowTab();

lbTitle.LineBreakMode = LineBreakMode.TailTruncation;
lbTitle.MaxLines = 1;

edSearch.IsVisible = false;

// -1 clears the fixed widths, so both stretch.
pkSort.WidthRequest = edSearch.WidthRequest = -1;

pkSort.HorizontalOptions = LayoutOptions.End;

btLock.VerticalOptions = _searchButton.VerticalOptions = LayoutOptions.Center;

SemanticProperties.SetDescription(btLock, AppResources.Library_Lock);

btLock.Text = null;
// Spacing 0 and no text keep the icon centred; the radius of 22 makes the 44 button a circle.
btLock.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 0);
btLock.HeightRequest = btLock.WidthRequest = 44;
btLock.CornerRadius = 22;
btLock.Padding = 0;

btSelect.BorderWidth = 0;
btSelect.Padding = new Thickness(8, 0);

btSelect.TextColor = Res("Primary");

btSelect.VerticalOptions = LayoutOptions.Center;

var titleBar = new Grid

{

ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto, GridLength.Auto, GridLength.Auto),

ColumnSpacing = 4,

};

titleBar.Add(stTitle, 0);
titleBar.Add(btSelect, 1);

titleBar.Add(_searchButton, 2);
titleBar.Add(btLock, 3);

grMain.Add(new VerticalStackLayout { Spacing = 8, Children = { titleBar, edSearch } });

_sortButton = new Button

{

ImageSource = "sort.png",

WidthRequest = 40, HeightRequest = 40,

CornerRadius = 20,

Padding = 0,

BackgroundColor = Colors.Transparent,

BorderColor = Res("Outline"),

BorderWidth = 1,

};

_sortButton.VerticalOptions = LayoutOptions.Center;

SemanticProperties.SetDescription(_sortButton, AppResources.Library_Sort);

_sortButton.Clicked += async (_, _) =>

{

// The sheet offers the picker's own strings, so the choice maps back by index. Cancel is not in
// the list, gives -1 and changes nothing.
var options = (string[])pkSort.ItemsSource;

var chosen = await AskAsync(
  DisplayActionSheetAsync(AppResources.Library_Sort, AppResources.Library_AlbumCancel, null, options));

var index = Array.IndexOf(options, chosen);

if (index >= 0) pkSort.SelectedIndex = index;
};

grMain.Remove(pnFilters);

var filters = new Grid

{

ColumnDefinitions = Columns(GridLength.Star, GridLength.Auto),

ColumnSpacing = 8,

};

filters.Add(new ScrollView
{ Orientation = ScrollOrientation.Horizontal,
  HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
  Content = pnFilters }, 0);

filters.Add(_sortButton, 1);

grMain.Add(filters, 0, row: 1);

// On phones the artwork fills the whole width.

cvCards.ItemTemplate = (DataTemplate)Resources["PhoneTile"];
// Cancels grMain's 16 side padding, so the tiles reach the screen edges.
cvCards.Margin = new Thickness(-16, 0);
svAlbums.Margin = new Thickness(-16, 0);
// Albums keep the 16 inset inside their scroll view.
grAlbumTiles.Padding = new Thickness(16, 0, 16, 16);

glCards.VerticalItemSpacing = glCards.HorizontalItemSpacing = 3;

// The tile grid reaches the bottom of the screen, underneath the Encrypt button. A footer the height

// of that button, plus the margin around it, keeps the last row clear of it.

var footer = new BoxView { HeightRequest = 84, Color = Colors.Transparent };
cvCards.Footer = footer;

btEncrypt.SizeChanged += (_, _) =>

{

// Never below 84. For example, a 52-high button with a 16 margin, plus 16, gives 84.
var height = Math.Max(84, btEncrypt.Height + btEncrypt.Margin.Bottom + 16);

if (footer.HeightRequest != height)

{

footer.HeightRequest = height;

cvCards.Footer = null;

// Rebind, so the list measures the footer again.

cvCards.Footer = footer;
}

};

btEncrypt.ImageSource = "plus_dark.png";

btEncrypt.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);

btEncrypt.MinimumHeightRequest = 52;

btEncrypt.CornerRadius = 26;

btEncrypt.Padding = new Thickness(16, 0, 20, 0);

btEncrypt.HorizontalOptions = LayoutOptions.End;

btEncrypt.VerticalOptions = LayoutOptions.End;

btEncrypt.Margin = new Thickness(0, 0, 0, 16);

// Row 3 with End alignment floats the button bottom right, over the tiles.
grMain.Add(btEncrypt, 0, row: 3);

// The bottom bar has a library and albums tab, like the Android app.

var bar = new Grid

{

ColumnDefinitions = Columns(GridLength.Star, GridLength.Star, GridLength.Star, GridLength.Star),

Padding = new Thickness(8, 6),

};

// Tabs 0 and 1 switch the view; 2 and 3 open other pages.
_libraryTab = Tab(bar, 0, AppResources.Library_Title,

() =>

{

_albumsShown = false;

ShowTab();
});

_albumsTab = Tab(bar, 1, AppResources.Library_AlbumsButton,

() =>

{

// Albums cannot open while busy; ShowTab dims the tab then.
if (Busy) return;

_albumsShown = true;

ShowTab();
});

// These icons are fixed; the library and albums icons change in ShowTab.
Tab(bar, 2, AppResources.Library_Camera, () => Camera_Clicked(this, EventArgs.Empty)).image.Source = "tab_camera.png";

Tab(bar, 3, AppResources.Settings_Title, () => Settings_Clicked(this, EventArgs.Empty)).image.Source = "tab_settings.png";

var tabs = new VerticalStackLayout

{

BackgroundColor = Res("TabBar"),

Children = { new BoxView { HeightRequest = 1, Color = Res("Outline") }, bar }

};

grRoot.RowDefinitions = new RowDefinitionCollection

{

new RowDefinition(GridLength.Star),

new RowDefinition(GridLength.Auto),

};

grRoot.Add(tabs, 0, row: 1);

// Spans the sidebar column too, which is 0 wide on phones.
Grid.SetColumnSpan(tabs, 2);

// The cover also spans the tab bar.
Grid.SetRowSpan(bxCover, 2);

}

static (Image image, Label label) Tab(Grid grid, int column, string text, Action tapped)

{

var icon = new Image { WidthRequest = 24, HeightRequest = 24, HorizontalOptions = LayoutOptions.Center };

var label = new Label { Text = text, FontSize = 11, HorizontalOptions = LayoutOptions.Center, TextColor = Res("TextMuted"), LineBreakMode = LineBreakMode.TailTruncation };

var item = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(0, 4), Children = { icon, label } };

grid.Add(Tappable(item, text, tapped), column);

return (icon, label);
}

void ShowTab()
{

lbTitle.Text = _albumsShown ? AppResources.Library_AlbumsButton : _album ?? AppResources.Library_Title;

ShowCounts();

svAlbums.IsVisible = _albumsShown;
AutomationProperties.SetExcludedWithChildren(cvCards, _albumsShown);
AutomationProperties.SetExcludedWithChildren(svEmpty, _albumsShown);

// Tighter spacing only in albums, when there is no status or progress row.
grMain.RowSpacing = _albumsShown && !lbStatus.IsVisible && !pbProgress.IsVisible ? 6 : 16;

// Search, sort, the folder filters and the encrypt button belong to library mode, as on Android.

_searchButton.IsVisible =
_sortButton.IsVisible =
pnFilters.IsVisible = !_albumsShown;

btEncrypt.IsVisible = !_albumsShown && !pnSteps.IsVisible && !_selecting;

ShowSelectionBar();
// Search stays visible while focused or holding text.
edSearch.IsVisible = !_albumsShown && (edSearch.IsFocused || !string.IsNullOrEmpty(edSearch.Text));

// The selected tab shows its filled icon in the accent colour.

foreach (var ((image, label), selected, icon) in new[]

{ (_libraryTab, !_albumsShown, "tab_library"), (_albumsTab, _albumsShown, "tab_albums") })

{

image.Source = selected ? $"{icon}_on.png" : $"{icon}.png";

label.TextColor = selected ? Res("Primary") : Res("TextMuted");

label.FontFamily = selected ? "OpenSansSemibold" : null;
}

_albumsTab.Item1.Opacity = _albumsTab.Item2.Opacity = _busy && !_albumsShown ? 0.4 : 1;

}

/// <summary>Back steps backwards: out of the selection first, then out of the albums list, as on Android.</summary>

protected override bool OnBackButtonPressed()

{

// Selection is only left in library mode; in albums, back leaves albums first.
if (_selecting && !_albumsShown)

{

StopSelecting();

return true;
}

if (!_albumsShown) return base.OnBackButtonPressed();

_albumsShown = false;

ShowTab();

return true;
}

static ColumnDefinitionCollection Columns(params GridLength[] widths)

{

var columns = new ColumnDefinitionCollection();

foreach (var width in widths.Select(width => new ColumnDefinition(width)))

columns.Add(width);

return columns;
}

/// <summary>

/// The sidebar shows once the window is wide enough for it.

/// </summary>

void Page_SizeChanged(object sender, EventArgs e)

{

// Phones never show the sidebar, whatever their width.
var wide = !_phone && Width >= 760;

grSidebar.IsVisible = bxSidebarEdge.IsVisible = wide;

btAlbums.IsVisible = !wide;

grRoot.ColumnDefinitions[0].Width = new GridLength(wide ? 240 : 0);

}

/// <summary>

/// A mouse drag across the grid selects the tiles it covers, the way the rubber band in Explorer works.

/// </summary>

void Marquee_Pressed(object sender, PointerRoutedEventArgs e)

{

var list = (UIElement)sender;

var point = e.GetCurrentPoint(list);

// Only a left mouse drag starts a marquee; touch and pen scroll, and a drag on the scroll bar
// scrolls.
if (Busy || e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse ||
  !point.Properties.IsLeftButtonPressed || OnScrollBar(e.OriginalSource, list)) return;

// Only the origin is kept; the drag starts in Marquee_Moved.
_dragFrom = new Point(point.Position.X, point.Position.Y);
}

void Marquee_Moved(object sender, PointerRoutedEventArgs e)

{

if (_dragFrom is not { } origin) return;

var list = (UIElement)sender;

var point = e.GetCurrentPoint(list);

var at = point.Position;

if (!_dragging)

{

// The pointer waits for the mouse to move before mattering, so a click stays a click.

if (!point.Properties.IsLeftButtonPressed) { _dragFrom = null; return; }

// DragStart must be exceeded on one axis before anything happens.
if (Math.Abs(at.X - origin.X) < DragStart && Math.Abs(at.Y - origin.Y) < DragStart) return;

_dragging = true;

// Captured so moves and the release still arrive outside the list.
list.CapturePointer(e.Pointer);

// Control keeps what is already selected, and extends it.
  
  _dragKept = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
    ? [.. _selected]
    : [];
}
// Normalised for any drag direction: from (100,50) to (40,80) gives X 40, Y 50, width 60, height
// 30.
var rectangle = new Rect(Math.Min(origin.X, at.X), Math.Min(origin.Y, at.Y),
  Math.Abs(at.X - origin.X), Math.Abs(at.Y - origin.Y));

bdMarquee.TranslationX = rectangle.X;
bdMarquee.TranslationY = rectangle.Y;
bdMarquee.WidthRequest = rectangle.Width;
bdMarquee.HeightRequest = rectangle.Height;
bdMarquee.IsVisible = true;

// The selection follows the rubber band live, the way it does in File Explorer.

var selection = new HashSet<string>(_dragKept);

// Only tiles with a native view in the tree are measured; others stay selected only through
// _dragKept.
foreach (var view in _cardViews)

if (view.BindingContext is LibraryCard card && view.Handler?.PlatformView is FrameworkElement element && element.XamlRoot is not null)

{

var bounds = element.TransformToVisual(list)

.TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

if (Touches(bounds, rectangle)) selection.Add(card.Item.Path);
}

// Cleared and refilled in place rather than replaced.
_selected.Clear();

_selected.UnionWith(selection);

foreach (var card in _cards) card.IsSelected = selection.Contains(card.Item.Path);
}

void Marquee_Released(object sender, PointerRoutedEventArgs e)

{

// Cleared first, so a plain click also ends the press.
_dragFrom = null;

if (!_dragging) return;

_dragging = false;

bdMarquee.IsVisible = false;

((UIElement)sender).ReleasePointerCapture(e.Pointer);

// Turns selection mode on when anything is selected; never turns it off.
_selecting |= _selected.Count > 0;

// A range selected by dragging continues from its first item the next time shift is held.

_anchor = null;

ShowSelection();
}

void Marquee_CaptureLost(object sender, PointerRoutedEventArgs e)

{

// Capture events from child elements bubble up; only the list's own loss ends the drag.
if (e.OriginalSource == sender) Marquee_Released(sender, e);
}

/// <summary>Whether two rectangles overlap.</summary>

static bool Touches(Rect a, Rect b) =>

a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

/// <summary>A scroll bar sits over the tiles too, so a drag that grabs it scrolls them, not the selection.</summary>

static bool OnScrollBar(object source, UIElement list)

{

// Walks up from the element hit to the list, looking for a scroll bar.
for (DependencyObject? o = source as DependencyObject; o is not null && o != list; o = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(o))

if (o is Microsoft.UI.Xaml.Controls.Primitives.ScrollBar) return true;

return false;
}

}

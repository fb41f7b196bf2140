/*
 * Manages the library page's albums, its card list and the import of files that are already
 * encrypted. Every index change (new album, move, cover, placing imported files) ends in
 * SaveIndexAsync, which writes the index, rebuilds the cards and redraws them. BuildCards turns
 * scanned items into cards. ShowCards then filters them by kind, search text and album, sorts
 * them, and trims the selection to the cards left on screen. Handlers check Busy, index readiness
 * and whether this page is still the window's page both before and after awaiting a dialog,
 * because that state can change while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage : ContentPage
{
	private async void NewAlbum_Clicked(object sender, EventArgs e)
	{
		string name;
		if (!Busy)
		{
			// The index may not be loaded yet, so one load is tried, and the handler gives up if
			// the index is still not ready.
			if (!_indexReady)
			{
				await LoadIndexAsync();
				if (!_indexReady)
				{
					return;
				}
			}
			name = (await this.AskAsync(DisplayPromptAsync(AppResources.Library_NewAlbum, AppResources.Library_AlbumName, AppResources.Library_AlbumCreate, AppResources.Library_AlbumCancel, null, 60, null, "")))?.Trim();
			// Names equal to the fixed menu labels are refused, because the move sheet lists raw
			// album names beside the "no album" label and the choice is matched by text. The save
			// runs only when Add accepts the name.
			if (name != null && name != AppResources.Library_NoAlbum && name != AppResources.Library_AlbumCancel && name != AppResources.Library_AllFiles && name != AppResources.Library_NewAlbum && name != AppResources.Library_SecondPassword && !Busy && _indexReady && base.Window?.Page == this && _index.Add(name))
			{
				await SaveIndexAsync();
			}
		}
	}

	private async Task<bool> MoveToAlbumAsync(List<string> paths)
	{
		if (Busy || paths.Count == 0 || _index.Names.Count == 0)
		{
			return false;
		}
		// The "no album" entry comes first and maps to a null destination, which takes the files
		// out of any album.
		List<string> options = new List<string> { AppResources.Library_NoAlbum };
		options.AddRange(_index.Names);
		string answer = await this.AskAsync(DisplayActionSheetAsync(AppResources.Library_MoveToAlbum, AppResources.Library_AlbumCancel, null, options.ToArray()));
		string dest = ((answer == AppResources.Library_NoAlbum) ? null : answer);
		// Checked again after the dialog: the chosen album must still exist, or nothing is moved.
		if (Busy || !_indexReady || base.Window?.Page != this || answer == null || answer == AppResources.Library_AlbumCancel || (dest != null && !_index.Names.Contains(dest)))
		{
			return false;
		}
		foreach (string path in paths)
		{
			_index.Move(path, dest);
		}
		await SaveIndexAsync();
		return true;
	}

	private async void Albums_Clicked(object sender, EventArgs e)
	{
		if (Busy)
		{
			return;
		}
		List<string> names = _index.Names.ToList();
		// Albums are shown through the Library_AlbumItem format, so the picked text is mapped back
		// to a name by its position. The names snapshot keeps those positions aligned even if the
		// index changes while the sheet is open.
		List<string> albums = names.Select((string name) => string.Format(CultureInfo.CurrentCulture, AppResources.Library_AlbumItem, name)).ToList();
		List<string> options = new List<string> { AppResources.Library_AllFiles };
		options.AddRange(albums);
		options.Add(AppResources.Library_NewAlbum);
		options.Add(AppResources.Library_SecondPassword);
		string answer = await this.AskAsync(DisplayActionSheetAsync(AppResources.Library_AlbumsButton, AppResources.Library_AlbumCancel, null, options.ToArray()));
		if (Busy || base.Window?.Page != this || answer == null || answer == AppResources.Library_AlbumCancel)
		{
			return;
		}
		int index = albums.IndexOf(answer);
		if (index >= 0 || answer == AppResources.Library_AllFiles)
		{
			// If the picked album was removed while the sheet was open, the view falls back to all
			// files (null).
			_album = ((index >= 0 && _index.Names.Contains(names[index])) ? names[index] : null);
			ShowAlbums();
			ShowCards();
		}
		else if (answer == AppResources.Library_NewAlbum)
		{
			// Called without awaiting, so it runs as a separate async void handler.
			NewAlbum_Clicked(sender, e);
		}
		else if (answer == AppResources.Library_SecondPassword)
		{
			SecondPassword_Clicked(sender, e);
		}
	}

	private async Task SaveIndexAsync()
	{
		// Busy stays set for the whole write, so the other handlers ignore input until the finally
		// block clears it.
		SetBusy(true);
		try
		{
			await _index.SaveAsync(_folder, _password);
			BuildCards();
			ShowCards();
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			Telemetry.Error(ex, "library");
			// After a failed write the index is reloaded, so the in-memory state matches what is
			// stored before the error is shown.
			await LoadIndexAsync();
			ShowStatus(ex.Message);
		}
		finally
		{
			SetBusy(false);
		}
	}

	private async Task SetCoverAsync(string path, byte[] cover)
	{
		if (!_indexReady)
		{
			await LoadIndexAsync();
		}
		// If the load fails, or the page is busy or no longer shown, the cover is silently not
		// set.
		if (_indexReady && !_busy && base.Window?.Page == this)
		{
			_index.SetCover(path, cover);
			await SaveIndexAsync();
		}
	}

	private void SetItems(List<LibraryItem> items)
	{
		_items = items;
		BuildCards();
		ShowCards();
	}

	private void BuildCards()
	{
		// Only items with Info, or items flagged as damaged, get a card. Each card takes its cover
		// from the index and keeps its selection by path.
		_cards = _items.Where((LibraryItem item) => item.Info != null || item.Damaged).Select((LibraryItem item) => new LibraryCard(item, _index.CoverOf(item.Path))
		{
			IsSelected = _selected.Contains(item.Path)
		}).ToList();
		// Selected paths whose cards no longer exist are dropped.
		_selected.IntersectWith(_cards.Select((LibraryCard card) => card.Item.Path));
		ShowAlbums();
		ShowSelection();
	}

	private void ShowCards()
	{
		string search = edSearch.Text?.Trim() ?? string.Empty;
		// An empty search matches every name, because Contains with an empty string is true.
		IEnumerable<LibraryCard> matches = _cards.Where((LibraryCard card) => (!_kind.HasValue || card.Kind == _kind) && card.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) && (_album == null || _index.AlbumOf(card.Item.Path) == _album));
		// Sort index 1 sorts by name ascending, 2 puts the longest duration first, 3 the largest
		// size first, and any other index the newest encryption first. Cards without Info sort as
		// zero or MinValue, so they fall to the end.
		switch (pkSort.SelectedIndex)
		{
		case 1:
			matches = matches.OrderBy((LibraryCard card) => card.Name, StringComparer.CurrentCultureIgnoreCase);
			break;
		case 2:
			matches = matches.OrderByDescending((LibraryCard card) => card.Item.Info?.Duration ?? TimeSpan.Zero);
			break;
		case 3:
			matches = matches.OrderByDescending((LibraryCard card) => card.Item.Size);
			break;
		default:
			matches = matches.OrderByDescending((LibraryCard card) => card.Item.Info?.EncryptedAt ?? DateTimeOffset.MinValue);
			break;
		}
		List<LibraryCard> shown = matches.ToList();
		cvCards.ItemsSource = shown;
		svEmpty.IsVisible = shown.Count == 0;
		// The empty-state text tells apart an empty library, a selected album holding no cards,
		// and filters that simply match nothing.
		lbEmpty.Text = ((_cards.Count == 0) ? AppResources.Empty_Title : ((_album != null && !_cards.Any((LibraryCard card) => _index.AlbumOf(card.Item.Path) == _album)) ? AppResources.Library_AlbumEmpty : AppResources.Library_NoMatches));
		pnSteps.IsVisible = _cards.Count == 0;
		HashSet<string> shownPaths = shown.Select((LibraryCard card) => card.Item.Path).ToHashSet();
		// Cards hidden by a filter are deselected, so selection actions only reach cards the user
		// can see.
		foreach (LibraryCard hidden in from card in _cards
			where card.IsSelected && !shownPaths.Contains(card.Item.Path)
			select card)
		{
			hidden.IsSelected = false;
		}
		_selected.IntersectWith(shownPaths);
		ShowSelection();
		ShowCounts();
		(Button, MediaKind?)[] array = new (Button, MediaKind?)[4]
		{
			(btAll, null),
			(btVideo, MediaKind.Video),
			(btPhoto, MediaKind.Photo),
			(btAudio, MediaKind.Audio)
		};
		for (int i = 0; i < array.Length; i++)
		{
			var (button, kind) = array[i];
			// Nullable Equals treats the All button's null kind as equal to a null _kind, so All
			// is highlighted when there is no kind filter.
			bool selected = kind.Equals(_kind);
			button.BackgroundColor = (selected ? Res("Primary") : Colors.Transparent);
			button.TextColor = Res(selected ? "OnPrimary" : "TextPrimary");
			button.BorderColor = Res(selected ? "Primary" : "Outline");
		}
		if (_phone)
		{
			ShowTab();
		}
	}

	private void ShowCounts()
	{
		// The counts follow the album filter only when _albumsShown is false and an album is
		// selected.
		List<LibraryCard> cards = _cards.Where((LibraryCard card) => _albumsShown || _album == null || _index.AlbumOf(card.Item.Path) == _album).ToList();
		// Empty parts are removed before joining. For example, with no photos the photo part is
		// empty and no doubled separator appears.
		lbCounts.Text = string.Join(" · ", new string[4]
		{
			Count(cards, MediaKind.Video, AppResources.Library_VideosOne, AppResources.Library_VideosMany),
			Count(cards, MediaKind.Photo, AppResources.Library_PhotosOne, AppResources.Library_PhotosMany),
			Count(cards, MediaKind.Audio, AppResources.Library_AudioCount, AppResources.Library_AudioCount),
			(cards.Count > 0) ? LibraryCard.FormatSize(cards.Sum((LibraryCard card) => card.Item.Size)) : string.Empty
		}.Where((string part) => part.Length > 0));
	}

	private static string Count(List<LibraryCard> cards, MediaKind? kind, string one, string many)
	{
		// Comparing the nullable kind with == counts only cards of exactly that kind. A zero count
		// returns an empty string, and the caller drops it.
		int count = cards.Count((LibraryCard card) => card.Kind == kind);
		if (count != 0)
		{
			return string.Format(CultureInfo.CurrentCulture, (count == 1) ? one : many, count);
		}
		return string.Empty;
	}

	private void Filter_Clicked(object sender, EventArgs e)
	{
		// Any other sender, such as the All button, clears the kind filter.
		_kind = ((sender == btVideo) ? new MediaKind?(MediaKind.Video) : ((sender == btPhoto) ? new MediaKind?(MediaKind.Photo) : ((sender == btAudio) ? new MediaKind?(MediaKind.Audio) : null)));
		ShowCards();
	}

	private void Search_TextChanged(object sender, TextChangedEventArgs e)
	{
		ShowCards();
	}

	private void Sort_Changed(object sender, EventArgs e)
	{
		ShowCards();
	}

	private async void Encrypt_Clicked(object sender, EventArgs e)
	{
		if (!Busy)
		{
			// A cancelled pick yields null, which becomes an empty list.
			List<string> files = (await FilePicker.Default.PickMultipleAsync())?.OfType<FileResult>().Select((FileResult file) => file.FullPath).ToList();
			await AddFilesAsync(files ?? new List<string>());
		}
	}

	private void Page_DragOver(object sender, DragEventArgs e)
	{
		// Drops are accepted as a copy only while the page is idle.
		e.AcceptedOperation = (Busy ? DataPackageOperation.None : DataPackageOperation.Copy);
	}

	private async Task MoveIntoAlbumAsync(string album, List<string> written)
	{
		try
		{
			// Only written files that the rescan read with Info are moved, and only if the album
			// still exists.
			List<string> paths = _items.Where((LibraryItem item) => item.Info != null && written.Contains(item.Path)).Select((LibraryItem item) => item.Path).ToList();
			if (album != null && paths.Count > 0 && !Busy && _indexReady && base.Window?.Page == this && _index.Names.Contains(album))
			{
				foreach (string path in paths)
				{
					_index.Move(path, album);
				}
				await SaveIndexAsync();
			}
		}
		catch (Exception ex)
		{
			Telemetry.Error(ex, "library");
			ShowStatus(ex.Message);
		}
	}

	private static bool IsIxvalio(string path)
	{
		using (FileStream input = File.OpenRead(path))
		{
			byte[] buffer = new byte[MediaFileEncryptor.HeaderSize];
			// Reads up to HeaderSize bytes without throwing at end of stream, so a shorter file
			// passes a shorter span to the header check.
			return MediaFileEncryptor.IsEncryptedStart(buffer.AsSpan(0, input.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)));
		}
	}

	private async Task ImportAsync(List<string> paths, List<string> written)
	{
		int added = 0;
		string error = null;
		await Task.Run(delegate
		{
			foreach (string source in paths)
			{
				// The target keeps the source's base name with a .lenc extension. If that file
				// already exists, the source is skipped without being counted or reported.
				string target = Path.Combine(_folder, Path.ChangeExtension(Path.GetFileName(source), ".lenc"));
				if (File.Exists(target))
				{
					continue;
				}
				// The copy is written to a .part file and then renamed, so a half-copied file
				// never appears under the final name.
				string part = target + ".part";
				try
				{
					if (!IsIxvalio(source))
					{
						// Only the first problem is kept for the status message.
						if (error == null)
						{
							error = AppResources.Open_NotIxvalio;
						}
						continue;
					}
					File.Copy(source, part, true);
					File.Move(part, target);
					written.Add(target);
					added++;
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
				{
					Telemetry.Error(ex, "library");
					if (error == null)
					{
						error = ex.Message;
					}
					// Removes any leftover .part file. A failure to delete it is ignored.
					try
					{
						File.Delete(part);
					}
					catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException)
					{
					}
				}
			}
		});
		string text = string.Format(CultureInfo.CurrentCulture, AppResources.Library_Imported, added);
		ShowStatus((error == null) ? text : string.Format(CultureInfo.CurrentCulture, AppResources.Library_ImportedWithError, text, error));
		// A rescan makes the new files appear as cards. MoveIntoAlbumAsync relies on this to find
		// their Info.
		await RescanAsync();
	}

	private async Task RescanAsync()
	{
		try
		{
			// The scan runs off the UI thread, and its out result is discarded.
			SetItems(await Task.Run(() => MediaLibrary.Scan(_folder, _password, out _)));
		}
		catch (Exception ex)
		{
			Telemetry.Error(ex, "library");
			ShowStatus(ex.Message);
		}
	}

	private void Card_Tapped(object sender, TappedEventArgs e)
	{
		// Taps are ignored while the page is busy or a modal page is open.
		if (!Busy && base.Navigation.ModalStack.Count <= 0 && sender is BindableObject { BindingContext: LibraryCard card })
		{
			var (control, shift) = HeldKeys(sender);
			// Selection mode, or a held Control or Shift key, toggles selection instead of opening
			// the card. The Shift state is passed on to Pick.
			if (_selecting || control || shift)
			{
				Pick(card, shift);
			}
			else
			{
				OpenCard(card);
			}
		}
	}
}

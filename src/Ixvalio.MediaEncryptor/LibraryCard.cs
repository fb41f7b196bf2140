/*
 * Wraps one LibraryItem as a bindable card for the library view: name, kind text, glyph, duration
 * badge, size and date, plus thumbnail frames that can be stepped through to animate. The frames
 * come from the item's info when it is readable and not expired, optionally led by a cover image,
 * and Dispose empties them. Description, CanDecrypt and CanShare are computed from selection, so
 * changing IsSelected raises change notifications for all four properties. Static helpers format
 * sizes, durations and decryption errors for use outside the card.
 */
using System.ComponentModel;
using System.Globalization;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// 媒体库里的一张卡片。
/// </summary>
public sealed class LibraryCard : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Fixed at construction; an item without info counts as not expired.
    /// </summary>
    readonly bool _expired;
    /// <summary>
    /// Thumbnail frames in display order; empty when info is missing or expired, and after Dispose.
    /// </summary>
    ImageSource[] _frames;
    /// <summary>
    /// Index into _frames of the frame Thumbnail shows; stays 0 while there are none.
    /// </summary>
    int _frame;
    bool _selected;

    public LibraryCard(LibraryItem item, byte[]? cover = null)
    {
        _expired = item.Info?.IsExpired ?? false;
        // A given cover becomes frame 0, ahead of the stored thumbnails; each source opens a fresh
        // MemoryStream over its bytes whenever the image is loaded, so the same frame can be
        // loaded again.
        _frames = item.Info is { IsExpired: false } info
            ? [.. (cover == null ? info.Thumbnails : (IReadOnlyList<byte[]>)[cover, .. info.Thumbnails]).Select(
                frame => ImageSource.FromStream(() => new MemoryStream(frame)))]
            : [];
        Item = item;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public LibraryItem Item { get; }
    public MediaKind? Kind => Item.Info?.Kind;
    public bool IsOpen => Item.Info != null;
    public string Name => Item.Info?.OriginalFileName ?? Path.GetFileName(Item.Path);
    public string Description
    {
        get
        {
            var kind = Kind switch
            {
                MediaKind.Video => AppResources.Library_FilterVideo,
                MediaKind.Photo => AppResources.Library_FilterPhoto,
                MediaKind.Audio => AppResources.Library_FilterAudio,
                _ => AppResources.Library_Damaged,
            };
            // Starts from the name and kind text, then wraps it first in the expired format and
            // then in the selected format, so selection is the outermost wrapper.
            var text = string.Format(CultureInfo.CurrentCulture, AppResources.Library_CardKind, Name, kind);
            text = _expired ? string.Format(CultureInfo.CurrentCulture, AppResources.Library_ExpiredCard, text) : text;
            return IsSelected ? string.Format(CultureInfo.CurrentCulture, AppResources.Library_SelectedCard, text) : text;
        }
    }

    /// <summary>
    /// 能不能解锁：文件能打开或已选中时可以。
    /// </summary>
    public bool CanDecrypt => IsOpen || IsSelected;
    /// <summary>
    /// 能不能发送：文件能打开且未选中时可以。
    /// </summary>
    public bool CanShare => IsOpen && !IsSelected;
    public bool IsSelected
    {
        get => _selected;
        set
        {
            // Setting the same value raises nothing.
            if (_selected == value)
                return;
            _selected = value;
            // 选中时文字、按钮的可用性和辅助功能都要跟着改。
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
            PropertyChanged?.Invoke(this, new(nameof(Description)));
            PropertyChanged?.Invoke(this, new(nameof(CanDecrypt)));
            PropertyChanged?.Invoke(this, new(nameof(CanShare)));
        }
    }

    /// <summary>
    /// Indexes _frames directly, so _frame must stay below the frame count.
    /// </summary>
    public ImageSource? Thumbnail => _frames.Length == 0 ? null : _frames[_frame];
    public bool HasThumbnail => _frames.Length != 0;

    /// <summary>
    /// More than one frame, for example a cover plus one thumbnail, makes the card animated.
    /// </summary>
    public bool IsAnimated => _frames.Length > 1;

    /// <summary>
    /// 切到下一帧。
    /// </summary>
    public void NextFrame()
        => ShowFrame((_frame + 1) % Math.Max(1, _frames.Length));

    /// <summary>
    /// Callers must pass an index below the frame count, because only the empty and unchanged cases
    /// are guarded. NextFrame wraps around: with 3 frames and _frame at 2 it asks for (2 + 1) % 3 =
    /// 0, and Math.Max keeps the modulus at 1 when there are no frames.
    /// </summary>
    public void ShowFrame(int index)
    {
        if (_frames.Length == 0 || index == _frame)
            return;
        _frame = index;
        // Only Thumbnail depends on the index, so it is the only property announced.
        PropertyChanged?.Invoke(this, new(nameof(Thumbnail)));
    }

    /// <summary>
    /// 放掉卡片拿着的帧和缩略图。
    /// </summary>
    public void Dispose()
    {
        // Already empty: nothing to release or announce, so a second Dispose does nothing.
        if (_frames.Length == 0)
            return;
        _frames = [];
        _frame = 0;
        // Bound views see Thumbnail become null and drop the image.
        PropertyChanged?.Invoke(this, new(nameof(Thumbnail)));
    }
    /// <summary>
    /// Expiry wins over kind; photos show no glyph, and a missing kind shows a warning.
    /// </summary>
    public string Glyph => _expired ? "⌛" : Kind switch
    {
        MediaKind.Video => "▶",
        MediaKind.Audio => "♪",
        MediaKind.Photo => string.Empty,
        _ => "⚠",
    };

    /// <summary>
    /// 角标：照片的标记，或者媒体的时长。
    /// </summary>
    public string Badge
    {
        get
        {
            // Unreadable items have no badge.
            if (Item.Info is not { } info)
                return string.Empty;
            if (info.Kind == MediaKind.Photo)
                return AppResources.Library_PhotoBadge;
            // A zero or negative duration gives an empty badge, which also makes HasBadge false.
            return info.Duration > TimeSpan.Zero ? FormatDuration(info.Duration) : string.Empty;
        }
    }

    public bool HasBadge => Badge.Length > 0;
    public string Details
        => Item.Info == null
            ? AppResources.Library_Damaged
            : $"{FormatSize(Item.Size)} · {FormatDate(Item.Info.EncryptedAt)}";

    /// <summary>
    /// Uses binary thresholds: 1,572,864 bytes is at least 1,048,576, so it formats 1.5 with
    /// Size_MB. Below 1024 bytes the KB value is raised to 1, so 0 or 300 bytes shows as 1 in
    /// Size_KB.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes >= 1024 * 1024 * 1024
            ? string.Format(CultureInfo.CurrentCulture, AppResources.Size_GB, bytes / 1_073_741_824d)
            : bytes >= 1024 * 1024
                ? string.Format(CultureInfo.CurrentCulture, AppResources.Size_MB, bytes / 1_048_576d)
                : string.Format(CultureInfo.CurrentCulture, AppResources.Size_KB, Math.Max(1, bytes / 1024d));

    /// <summary>
    /// 解密失败的文字。
    /// </summary>
    public static string Describe(Exception ex)
        => ex switch
        {
            InvalidDataException => AppResources.Library_Damaged,
            SourceChangedException => AppResources.Encrypt_Changed,
            System.Security.Cryptography.CryptographicException => AppResources.Open_Wrong,
            _ when ex.GetType() == typeof(ArgumentException) => AppResources.Encrypt_InfoTooLarge,
            _ => ex.Message,
        };

    /// <summary>
    /// Hours appear only from one hour on: 75 seconds gives "1:15", and 3723 seconds gives
    /// "1:02:03".
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
        => duration.ToString(duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.CurrentCulture);

    static string FormatDate(DateTimeOffset at)
    {
        // Converts to local time before taking the date, so Today and Yesterday follow the user's
        // own calendar.
        var date = at.LocalDateTime.Date;
        if (date == DateTime.Today)
            return AppResources.Library_Today;
        // Older dates use the culture's month-day pattern, e.g. "MMMM d" becomes "MMM d".
        if (date == DateTime.Today.AddDays(-1))
            return AppResources.Library_Yesterday;
        // 月份用缩写，不用全名。
        return date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM"), CultureInfo.CurrentCulture);
    }
}

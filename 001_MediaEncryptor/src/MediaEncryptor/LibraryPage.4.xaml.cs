using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ixvalio.MediaEncryptor.Core;
using Microsoft.Maui.Controls;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// The unlocked vault: every item in the chosen folder as an image card — the encrypted
/// thumbnail where there is one, a generic tile otherwise.
/// </summary>
public partial class LibraryPage : ContentPage
{
/// <summary>One card in the grid.</summary>
public sealed class LibraryCard : INotifyPropertyChanged
{
public string Name { get; } public string Details { get; } public ImageSource? Thumbnail { get; }
public string Description { get; }
public bool HasThumbnail => Thumbnail is not null;
public string Glyph { get; } public bool HasBadge { get; } public string Badge { get; } public bool CanShare { get; }
public bool CanDecrypt { get; }

bool _isSelected;

public bool IsSelected
{
get => _isSelected;
set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
}

public event PropertyChangedEventHandler? PropertyChanged;
}
}

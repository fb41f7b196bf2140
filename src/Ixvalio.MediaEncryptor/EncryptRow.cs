using System.ComponentModel;
using System.Runtime.CompilerServices;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

/// <summary>One row of the encrypt conveyor. Notifies so a failure discolours
/// its own card the moment it happens.</summary>
public sealed class EncryptRow : INotifyPropertyChanged
{
    private string _status;
    private string _details;
    private bool _done;
    private bool _failed;

    public EncryptRow(string path)
    {
        _status = AppResources.Encrypt_Waiting;
        var info = new System.IO.FileInfo(path);
        // A file missing at this point leaves Details empty instead of throwing.
        _details = info?.Exists == true ? LibraryCard.FormatSize(info.Length) : string.Empty;
        Path = path;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>The picked file.</summary>
    public string Path { get; }

    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>Set once the row has been sealed.</summary>
    public bool IsDone { get => _done; set => Set(ref _done, value); }

    /// <summary>Set once the seal has thrown.</summary>
    public bool IsFailed { get => _failed; set => Set(ref _failed, value); }

    public string Status { get => _status; set => Set(ref _status, value); }
    public string Details { get => _details; set => Set(ref _details, value); }

    /// <summary>
    /// Raises PropertyChanged on every assignment, even when the value is unchanged; the name comes
    /// from the calling property.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

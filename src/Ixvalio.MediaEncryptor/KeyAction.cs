namespace Ixvalio.MediaEncryptor;

/// <summary>
/// What a key does; <see cref="KeyBindings"/> holds the keys for each, and the <c>Key_</c> strings name them.
/// </summary>
public enum KeyAction
{
    /// <summary>
    /// Every member needs an entry in KeyBindings.Defaults, because Get indexes it for any action
    /// with no saved keys.
    /// </summary>
    PlayPause,
    SeekBack,
    SeekForward,
    PreviousFile,
    NextFile,
    PreviousFrame,
    NextFrame,
    VolumeUp,
    VolumeDown,
    Mute,
    Slower,
    Faster,
    FullScreen,
    Snapshot,
    Cover,
    Boss,
}

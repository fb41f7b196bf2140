// A stand-in for the VisioForge SDK's player skins: only the members the project calls. No skin is
// bundled here, so none is found by name and the skin controls keep their plain look.

using SkiaSharp;
using VisioForge.Core.Types;

namespace VisioForge.Core.UI.Skins;

public enum SkinElementType
{
    PlayButton,
    PlayButton_Play,
    PlayButton_Pause,
    PlayButton_Stop,
    PlayButton_PrevFrame,
    PlayButton_NextFrame,
    PlayButton_PrevFile,
    PlayButton_NextFile,
    PlayButton_FullScreen,
    PlayButton_Options,
    OpenFileButton,
    Audio,
    AudioMute,
    SpeedDefaultButton,
    SpeedFastButton,
    SpeedSlowButton,
}

public enum SkinElementState
{
    Normal,
    Hover,
    Down,
    Disabled,
}

/// <summary>The images of one skin element, one per state.</summary>
public class SkinElementData
{
    public bool IsSVG { get; init; }

    public Dictionary<SkinElementState, byte[]> States { get; } = [];

    /// <summary>The image for that state; null when the element has none.</summary>
    public byte[]? GetByState(SkinElementState state) => States.GetValueOrDefault(state);
}

public class Skin
{
    public BaseContext? Context { get; set; }

    public SKColor? BackgroundColor { get; init; }

    public SKColor? TextColor { get; init; }

    public SKColor? ButtonHoverColor { get; init; }

    public Dictionary<SkinElementType, SkinElementData> Elements { get; } = [];

    public SkinElementData GetElement(SkinElementType type) => Elements[type];
}

public static class SkinManager
{
    public static BaseContext? Context { get; set; }

    /// <summary>The skin of that name; null, as no skin is bundled here.</summary>
    public static Skin? GetSkinByName(string name) => null;
}

public class SkinActionEventArgs : EventArgs
{
    public SkinActionEventArgs(SkinElementType type)
    {
    }

    /// <summary>Set by a handler that has dealt with the action.</summary>
    public bool HandleAndIgnore { get; set; }
}

/*
 * Keeps the keyboard shortcuts of each KeyAction in app preferences, one entry per action, and
 * turns key identifiers into localized text for tooltips and screen readers. Set writes a
 * comma-joined key list for an action, and before that it strips the rebound key from every other
 * action that lists it; Reset deletes the entries, and reads go through Get. Key identifiers are
 * letters, "Number" plus a digit, named navigation keys with an optional "Shift+" prefix, and
 * numeric key codes that Punctuation maps to symbols. Label renders one identifier, Labels renders
 * the keys of several actions, and SetTip builds tooltip and screen-reader text from both.
 */
using Microsoft.Maui.Storage;
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// <see cref="KeyAction"/> 的按键配置。
/// </summary>
public static partial class KeyBindings
{
    /// <summary>
    /// 每个动作的默认按键。
    /// </summary>
    static readonly Dictionary<KeyAction, string[]> Defaults = new()
    {
        [KeyAction.PlayPause] = ["Space", "K"],
        [KeyAction.SeekBack] = ["Left", "J"],
        [KeyAction.SeekForward] = ["Right", "L"],
        [KeyAction.PreviousFile] = ["Shift+Left", "P", "PageUp"],
        [KeyAction.NextFile] = ["Shift+Right", "N", "PageDown"],
        [KeyAction.PreviousFrame] = ["188"],
        [KeyAction.NextFrame] = ["190"],
        [KeyAction.VolumeUp] = ["Up"],
        [KeyAction.VolumeDown] = ["Down"],
        [KeyAction.Mute] = ["M"],
        [KeyAction.Slower] = ["219"],
        [KeyAction.Faster] = ["221"],
        [KeyAction.FullScreen] = ["F"],
        [KeyAction.Snapshot] = ["S"],
        [KeyAction.Cover] = ["C"],
        [KeyAction.Boss] = ["192"],
    };

    /// <summary>
    /// 标点键的键码和对应的符号。
    /// </summary>
    internal static readonly Dictionary<string, string> Punctuation = new()
    {
        ["186"] = ";",
        ["187"] = "=",
        ["188"] = ",",
        ["189"] = "-",
        ["190"] = ".",
        ["191"] = "/",
        ["192"] = "`",
        ["219"] = "[",
        ["220"] = "\\",
        ["221"] = "]",
        ["222"] = "'",
    };

    /// <summary>
    /// Prefix of a shifted key identifier; Label strips it and recurses, so "Shift+Left" becomes
    /// the Key_Shift text wrapped around the label of "Left".
    /// </summary>
    internal const string Shift = "Shift+";

    /// <summary>
    /// Listed in Keys both alone and with the Shift prefix, giving 16 entries, and Label has a
    /// localized name for each of the unshifted ones.
    /// </summary>
    static readonly string[] Navigation = ["Left", "Right", "Up", "Down", "PageUp", "PageDown", "Home", "End"];

    /// <summary>
    /// 能绑定的全部按键。
    /// </summary>
    public static readonly string[] Keys =
    [
        .. Enumerable.Range('A', 26).Select(letter => ((char)letter).ToString()),
        .. Enumerable.Range(0, 10).Select(digit => "Number" + digit),
        "Space",
        .. Navigation,
        .. Navigation.Select(key => Shift + key),
        .. Punctuation.Keys,
    ];

    /// <summary>
    /// 某个动作的设置键。
    /// </summary>
    static string PreferenceKey(KeyAction action)
        => "Keys." + action;

    /// <summary>
    /// 把 <paramref name="key"/> 改绑到
    /// <paramref name="action"/>：该键会从其他动作的绑定里摘掉。
    /// </summary>
    public static void Set(KeyAction action, string key)
    {
        // Takes the key away from every other action that currently lists it, so one key press
        // does not map to two actions.
        foreach (var other in Enum.GetValues<KeyAction>())
        {
            if (other == action)
                continue;
            var keys = Get(other);
            if (!keys.Contains(key))
                continue;
            // Saved as a comma-joined list; if Get reports ["M"] for Mute and M is rebound
            // elsewhere, Mute is stored as an empty string.
            Preferences.Default.Set(PreferenceKey(other), string.Join(',', keys.Where(k => k != key)));
        }
        // The target action keeps only this single key; any keys it had before are replaced, not
        // appended to.
        Preferences.Default.Set(PreferenceKey(action), key);
    }

    /// <summary>
    /// 恢复全部按键默认值。
    /// </summary>
    public static void Reset()
    {
        // Deletes each action's stored entry instead of writing Defaults back.
        foreach (var action in Enum.GetValues<KeyAction>())
            Preferences.Default.Remove(PreferenceKey(action));
    }

    /// <summary>
    /// 动作的名称。
    /// </summary>
    public static string Name(KeyAction action)
        => AppResources.ResourceManager.GetString("Key_" + action, AppResources.Culture) ?? action.ToString();

    /// <summary>
    /// 按键的名称。
    /// </summary>
    public static string Label(string key)
    {
        // Shifted keys format Key_Shift around the label of the unshifted part, e.g.
        // "Shift+PageUp" uses the PageUp label.
        if (key.StartsWith(Shift, StringComparison.Ordinal))
            return string.Format(AppResources.Culture, AppResources.Key_Shift, Label(key[Shift.Length..]));
        // Letters fall through unchanged, "Number7" becomes "7", and a punctuation code such as
        // "219" becomes "[" via Punctuation.
        return key switch
        {
            "Space" => AppResources.Key_Space,
            "Left" => AppResources.Key_Left,
            "Right" => AppResources.Key_Right,
            "Up" => AppResources.Key_Up,
            "Down" => AppResources.Key_Down,
            "PageUp" => AppResources.Key_PageUp,
            "PageDown" => AppResources.Key_PageDown,
            "Home" => AppResources.Key_Home,
            "End" => AppResources.Key_End,
            { } when key.StartsWith("Number", StringComparison.Ordinal) => key["Number".Length..],
            { } when Punctuation.TryGetValue(key, out var mark) => mark,
            _ => key,
        };
    }

    /// <summary>
    /// 一组动作的按键，写成提示的样子。
    /// </summary>
    public static string Labels(params KeyAction[] actions)
        => string.Join(AppResources.Key_Separator, actions.SelectMany(Get).Select(Label));

    /// <summary>
    /// 给控件上悬浮提示和盲人朗读：前者在
    /// 鼠标停留时出现，后者让 VoiceOver/
    /// 讲述人朗读出来。
    /// </summary>
    public static void SetTip(this BindableObject view, string text, params KeyAction[] actions)
    {
        // Collects every key of every listed action in the order given, labels each one and joins
        // them with Key_Separator.
        var keys = Labels(actions);
        // With no actions, or no keys bound to them, the tooltip is the bare text; otherwise
        // Key_Tip combines the text and the key list.
        ToolTipProperties.SetText(view, keys.Length == 0 ? text : string.Format(AppResources.Culture, AppResources.Key_Tip, text, keys));
        // The screen-reader description stays the plain text, without the key list.
        SemanticProperties.SetDescription(view, text);
    }
}

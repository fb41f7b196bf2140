using Microsoft.Maui.Storage;

namespace Ixvalio.MediaEncryptor;

public static partial class KeyBindings
{
    /// <summary>
    /// 动作当前的按键：存过的按 <see cref="Set"/> 写下的逗号分隔的
    /// 按键（可以是空的），没存过的用 <see cref="Defaults"/>。
    /// </summary>
    public static string[] Get(KeyAction action)
        => Preferences.Default.ContainsKey(PreferenceKey(action))
            ? Preferences.Default.Get(PreferenceKey(action), string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            : Defaults[action];
}

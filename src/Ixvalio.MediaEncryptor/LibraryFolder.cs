/*
 * Locates the folder that holds the media library and the password hint file inside it. On Windows
 * and Mac Catalyst the path comes from a preference, with a Documents subfolder as both default
 * and fallback; elsewhere it is a fixed folder under app data. Get creates the folder it returns,
 * while Set only records a path. HasLibrary looks for encrypted files, library files, partial
 * writes or the hint to tell a first run, and HasFiles looks only for encrypted files, to decide
 * whether a move is needed.
 */
using Microsoft.Maui.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// 媒体库所在的文件夹。应用卸载重装不该把媒体库连同锁一起抹掉，
/// 而偏好设置恰恰随应用走。移动端选不了文件夹，
/// 所以那边永远是应用数据目录。
/// </summary>
public static class LibraryFolder
{
    /// <summary>
    /// Preference entry that holds the chosen folder on desktop.
    /// </summary>
    const string PreferenceKey = "LibraryFolder";
    /// <summary>
    /// Plain-text hint file kept in the library folder itself, so it stays with the library rather
    /// than with preferences.
    /// </summary>
    const string HintFile = "password-hint.txt";
    const int MaxHintLength = 200;

    /// <summary>
    /// 是不是桌面平台——只有这两个平台能选媒体库所在的文件夹。
    /// </summary>
    public static bool IsDesktop
        => OperatingSystem.IsWindows() || OperatingSystem.IsMacCatalyst();

    /// <summary>
    /// 当前媒体库的文件夹；没有就建一个。
    /// </summary>
    public static string Get()
    {
        // Mobile platforms get no choice: a Library folder under app data, created if absent.
        if (!IsDesktop)
            return Create(Path.Combine(FileSystem.Current.AppDataDirectory, "Library"));

        // Used when nothing is stored, and as the place Get falls back to if the stored folder
        // cannot be created.
        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Media Encryptor");
        var folder = Preferences.Default.Get(PreferenceKey, fallback);
        try
        {
            // CreateDirectory does nothing if the folder already exists, so this call both creates
            // a new folder and surfaces an IOException or UnauthorizedAccessException for an
            // unreachable one.
            return Create(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 记下的文件夹拿不到了：弹出的盘没回来，或者没有这块权限。
            // 退回到文档文件夹里的默认位置。
            return Create(fallback);
        }
    }

    /// <summary>
    /// 换到另一个文件夹。不搬动文件，搬动由调用方完成。
    /// </summary>
    public static void Set(string folder)
        => Preferences.Default.Set(PreferenceKey, folder);

    /// <summary>
    /// 让用户选择媒体库所在的文件夹。
    /// </summary>
    public static async Task<string?> PickAsync(Window window)
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // WinRT pickers need the native handle of their owning window, so the MAUI window must
        // already have a handler.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window.Handler!.PlatformView));
        // Null when the user cancels.
        return (await picker.PickSingleFolderAsync())?.Path;
    }

    /// <summary>
    /// 密码提示存在媒体库文件夹里的一个文件中，最多读
    /// <see cref="MaxHintLength"/> 个字符。
    /// </summary>
    public static string? ReadHint(string folder)
    {
        try
        {
            using var reader = new StreamReader(Path.Combine(folder, HintFile));
            // Reads at most MaxHintLength characters, so a 500-character file yields its first
            // 200, and then trims; a hint of only whitespace gives null.
            var buffer = new char[MaxHintLength];
            var text = new string(buffer, 0, reader.ReadBlock(buffer)).Trim();
            return text.Length > 0 ? text : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing file raises FileNotFoundException, which is an IOException, so having no
            // hint yields null rather than an error.
            return null;
        }
    }

    /// <summary>
    /// 给用户看的文件夹名：最后一级的名字；盘的根目录没有名字，就是整个路径。
    /// </summary>
    public static string NameOf(string folder)
    {
        // "D:\Media\" is trimmed to "D:\Media" and gives "Media"; for a root such as "D:\" the
        // name is empty, so the whole path is shown.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        return name.Length > 0 ? name : folder;
    }

    /// <summary>
    /// Null writes an empty file; the hint is written in full, but ReadHint returns only its first
    /// 200 characters.
    /// </summary>
    public static void WriteHint(string folder, string? hint)
        => File.WriteAllText(Path.Combine(folder, HintFile), hint?.Trim() ?? string.Empty);

    /// <summary>
    /// 文件夹里有没有媒体库——启动时据此判断是不是第一次用。
    /// 加密文件、库文件、未写完的 .part 文件或密码提示都算。
    /// </summary>
    public static bool HasLibrary(string folder)
        => HasFiles(folder)
            || Directory.EnumerateFiles(folder, "*.llib").Any()
            || Directory.EnumerateFiles(folder, "*.lenc.part").Any()
            || Directory.EnumerateFiles(folder, "*.llib.part").Any()
            || File.Exists(Path.Combine(folder, HintFile));

    /// <summary>
    /// 有没有已加密的文件——改动媒体库所在的文件夹时据此
    /// 判断要不要搬。
    /// </summary>
    public static bool HasFiles(string folder)
        => Directory.EnumerateFiles(folder, "*.lenc").Any();

    static string Create(string folder)
    {
        // Returns the same path once it exists, so callers can use the result directly.
        Directory.CreateDirectory(folder);
        return folder;
    }
}

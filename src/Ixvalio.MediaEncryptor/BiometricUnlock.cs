using Windows.Security.Credentials.UI;
using WinRT.Interop;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Windows Hello перед расшифровкой: пароль папки лежит в <see cref="SecureStorage"/> под ключом этой
/// папки, и <c>UserConsentVerifier</c> решает, отдавать ли его.
/// </summary>
public static class BiometricUnlock
{
    /// <summary>False, если Windows Hello недоступен или проверка бросила исключение.</summary>
    public static async Task<bool> IsAvailableAsync()
    {
        // Any exception from the check counts as Hello being unavailable.
        try { return (await UserConsentVerifier.CheckAvailabilityAsync()) == UserConsentVerifierAvailability.Available; }
        catch (Exception) { return false; }
    }

    /// <summary>Есть ли для папки читаемый сохранённый пароль.</summary>
    public static async Task<bool> IsSavedAsync(string folder) => await ReadAsync(folder) is not null;

    /// <summary>Сохраняет пароль папки.</summary>
    public static async Task SaveAsync(string folder, string password) =>
        await SecureStorage.Default.SetAsync(Key(folder), password);

    /// <summary>Забывает запись папки, если регистрация Windows Hello сменилась.</summary>
    public static async Task<bool> ForgetIfEnrollmentChangedAsync(string folder)
    {
        if (!await EnrollmentChangedAsync(folder)) return false;
        Forget(folder);
        return true;
    }

    /// <summary>Удаляет запись папки; ошибки хранилища игнорируются.</summary>
    public static void Forget(string folder)
    {
        // Removal is best effort. If it fails, the entry stays.
        try { SecureStorage.Default.Remove(Key(folder)); }
        catch (Exception) { }
    }

    /// <summary>Читает запись (нечитаемая при этом забывается) и сообщает, что смены не было.</summary>
    static async Task<bool> EnrollmentChangedAsync(string folder)
    {
        await ReadAsync(folder);
        return false;
    }

    /// <summary>Нечитаемая запись забывается и считается отсутствующей.</summary>
    static async Task<string?> ReadAsync(string folder)
    {
        // An entry that throws on reading is deleted, so it is not tried again. Null means nothing
        // is saved.
        try { return await SecureStorage.Default.GetAsync(Key(folder)); }
        catch (Exception) { Forget(folder); return null; }
    }

    /// <summary>Спрашивает Windows Hello и при подтверждении возвращает сохранённый пароль папки;
    /// при отказе, ошибке или отсутствии записи — null.</summary>
    public static async Task<string?> UnlockAsync(Microsoft.Maui.Controls.Window window, string folder)
    {
        if (await EnrollmentChangedAsync(folder)) return null;
        // The prompt is tied to this window's handle.
        var hwnd = WindowNative.GetWindowHandle(window.Handler.PlatformView);
        try
        {
            if ((await UserConsentVerifierInterop.RequestVerificationForWindowAsync(
                    hwnd, Resources.Strings.AppResources.Unlock_HelloPrompt))
                != UserConsentVerificationResult.Verified) return null;
        }
        catch (Exception) { return null; }
        // The password is read only after the user has been verified.
        return await ReadAsync(folder);
    }

    /// <summary>Подписи разблокировки через Windows Hello: кнопки и предложения запомнить пароль.</summary>
    public static (string Button, string Remember) Labels() => (
        Resources.Strings.AppResources.Unlock_Hello,
        Resources.Strings.AppResources.Unlock_HelloRemember);

    /// <summary>Ключ записи — SHA-256 полного пути папки в верхнем регистре, hex-строкой.</summary>
    static string Key(string folder) => "unlock-" +
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToUpperInvariant())));
}

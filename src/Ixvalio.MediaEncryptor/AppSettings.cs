using Microsoft.Maui.Storage;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// The user's settings, kept in Preferences.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// The seek steps offered, in seconds; the player has rewind images for each.
    /// </summary>
    public static readonly int[] SeekChoices = [5, 10, 15, 30];

    /// <summary>
    /// The idle times offered before the library locks, in minutes; 0 is never.
    /// </summary>
    public static readonly int[] AutoLockChoices = [0, 1, 5, 15, 30];

    /// <summary>
    /// Whether error reports and usage events are sent; off until the user turns them on.
    /// </summary>
    public static bool SendReports
    {
        get => Preferences.Default.Get(nameof(SendReports), false);
        set => Preferences.Default.Set(nameof(SendReports), value);
    }

    /// <summary>
    /// Whether the onboarding has been shown through once.
    /// </summary>
    public static bool OnboardingShown
    {
        get => Preferences.Default.Get(nameof(OnboardingShown), false);
        set => Preferences.Default.Set(nameof(OnboardingShown), value);
    }

    /// <summary>
    /// How far the player's seek buttons and keys jump, in seconds: one of <see cref="SeekChoices"/>.
    /// </summary>
    public static int SeekSeconds
    {
        // The default 10 is one of SeekChoices. Stored values are not checked against the list.
        get => Preferences.Default.Get(nameof(SeekSeconds), 10);
        set => Preferences.Default.Set(nameof(SeekSeconds), value);
    }

    /// <summary>
    /// Whether the player goes on to the next file when one ends.
    /// </summary>
    public static bool AutoNext
    {
        get => Preferences.Default.Get(nameof(AutoNext), true);
        set => Preferences.Default.Set(nameof(AutoNext), value);
    }

    /// <summary>
    /// Whether the camera records HEVC rather than H.264.
    /// </summary>
    public static bool CameraHevc
    {
        get => Preferences.Default.Get(nameof(CameraHevc), false);
        set => Preferences.Default.Set(nameof(CameraHevc), value);
    }

    /// <summary>
    /// The camera's recording quality: 0 economy, 1 standard, 2 high.
    /// </summary>
    public static int CameraQuality
    {
        get => Preferences.Default.Get(nameof(CameraQuality), 1);
        set => Preferences.Default.Set(nameof(CameraQuality), value);
    }

    /// <summary>
    /// The video bit rate, in kbit/s, for recording at this height with this codec at the chosen
    /// <see cref="CameraQuality"/>. HEVC needs about 60% of H.264's rate for the same picture.
    /// </summary>
    public static int CameraKbps(int height, bool hevc)
    {
        // These are the standard-quality H.264 rates. Heights above 1440 get the 4K rate.
        var kbps = height switch
        {
            <= 480 => 2500,
            <= 720 => 5000,
            <= 1080 => 8000,
            <= 1440 => 16000,
            _ => 35000,
        };
        // Any value other than 0 or 2 counts as standard.
        kbps = CameraQuality switch
        {
            0 => kbps / 2,
            2 => kbps * 3 / 2,
            _ => kbps,
        };
        // For example, 1080 at high quality is 8000·3/2 = 12000 for H.264, and HEVC gets 12000·3/5
        // = 7200. Economy at 480 gives 1250.
        return hevc ? kbps * 3 / 5 : kbps;
    }

    /// <summary>
    /// After how many idle minutes the library locks: one of <see cref="AutoLockChoices"/>, 0 is never.
    /// </summary>
    public static int AutoLockMinutes
    {
        // Defaults to 5. A stored value outside AutoLockChoices is used as it is.
        get => Preferences.Default.Get(nameof(AutoLockMinutes), 5);
        set => Preferences.Default.Set(nameof(AutoLockMinutes), value);
    }

    /// <summary>
    /// Whether the library locks when the window is minimised.
    /// </summary>
    public static bool LockOnMinimize
    {
        get => Preferences.Default.Get(nameof(LockOnMinimize), false);
        set => Preferences.Default.Set(nameof(LockOnMinimize), value);
    }
}

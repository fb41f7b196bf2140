using System.Runtime.InteropServices;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Locks the library: after <see cref="AppSettings.AutoLockMinutes"/> without input, when the window is
/// minimised (<see cref="AppSettings.LockOnMinimize"/>), and at once on the boss key. A lock closes
/// what is open, forgets the password and goes back to the <see cref="UnlockPage"/>.
/// </summary>
public static class AppLock
{
    /// <summary>How often idle time and a waiting lock are looked at.</summary>
    static readonly TimeSpan Check = TimeSpan.FromSeconds(1);

    /// <summary>When the user was last seen, in <see cref="Environment.TickCount64"/> time.</summary>
    static long _active = Environment.TickCount64;

    /// <summary>Whether the window is in the background, where input is not the app's.</summary>
    static bool _away;

    /// <summary>Whether a lock on minimising waits for work to finish.</summary>
    static bool _pending;

    /// <summary>Whether a lock is closing what is open; pages closed by it leave the rest to it.</summary>
    public static bool IsLocking { get; private set; }

    /// <summary>
    /// Watches the window for idle time and minimising.
    /// </summary>
    public static void Watch(Window window)
    {
        window.Activated += (_, _) => _away = false;
        window.Deactivated += (_, _) =>
        {
            _away = true;
            // Leaving restarts the idle clock, because Windows input is not counted while away.
            _active = Environment.TickCount64;
        };
        // Coming back before a waiting minimise lock has run cancels it.
        window.Resumed += (_, _) => _pending = false;
        window.Stopped += async (_, _) =>
        {
            // While work blocks the lock, _pending stays set and the timer retries every Check.
            _pending = AppSettings.LockOnMinimize;
            if (_pending) await TryLockAsync(window, false);
        };

        var timer = window.Dispatcher.CreateTimer();
        timer.Interval = Check;
        timer.Tick += async (_, _) =>
        {
            if (_pending || IsIdle(window)) await TryLockAsync(window, false);
        };
        timer.Start();
    }

    /// <summary>
    /// The boss key: locks at once.
    /// </summary>
    public static async void Boss(Window? window)
    {
        if (window != null) await TryLockAsync(window, true);
    }

    /// <summary>
    /// The library has been locked: nothing waits to lock it, and idle time starts again.
    /// </summary>
    public static void Locked()
    {
        _pending = false;
        _active = Environment.TickCount64;
    }

    /// <summary>
    /// Whether the user has been away for the chosen minutes. Input counts while the window is in front,
    /// and a player that is playing keeps the app awake.
    /// </summary>
    static bool IsIdle(Window window)
    {
        var now = Environment.TickCount64;
        // Math.Max keeps the clock from moving back.
        if (!_away && LastInput() is { } input) _active = Math.Max(_active, input);
        if (window.Page?.Navigation.ModalStack.OfType<PlayerPage>().Any(player => player.KeepsAwake) == true)
            _active = now;

        var minutes = AppSettings.AutoLockMinutes;
        // For example, 5 minutes is 300,000 ms. 0 never locks.
        return minutes > 0 && now - _active >= minutes * 60_000L;
    }

    static async Task TryLockAsync(Window window, bool boss)
    {
        try { await LockAsync(window, boss); }
        catch (Exception ex) { Telemetry.Error(ex, "lock"); }
    }

    static async Task LockAsync(Window window, bool boss)
    {
        // A second lock while one is running returns at once.
        if (IsLocking || window.Page is not { } shown) return;

        var unlock = shown as UnlockPage;
        var library = shown as LibraryPage ?? unlock?.Back;
        var navigation = shown.Navigation;
        bool Opening() => unlock is { IsWorking: true } || navigation.ModalStack.OfType<OpenFilePage>().Any(page => page.IsWorking);

        // Nothing is open: the window already shows a locked library.
        if (library == null && !navigation.ModalStack.OfType<OpenFilePage>().Any(page => page.IsOpen))
        {
            _pending = false;
            return;
        }

        // Idle time and minimising don't break into work, which an encrypt page waiting for Start is not; the
        // boss key waits only for a password being tried.
        bool Waiting() => navigation.ModalStack.OfType<EncryptPage>().Any(page => page.IsWaiting);
        // A refused idle or minimise lock changes nothing. The timer tries again on its next tick.
        if (!boss && (Opening() || library is { IsJobRunning: true, IsCopying: false } && !Waiting())) return;
        while (Opening()) await Task.Delay(Check);

        IsLocking = true;
        try
        {
            // Pages close from the top down, and each stops its own work first.
            while (navigation.ModalStack.LastOrDefault() is { } top)
            {
                switch (top)
                {
                    case PlayerPage player:
                        player.LeaveFullScreen();
                        player.Silence();
                        await player.PauseAsync();
                        await player.CloseAsync();
                        break;
                    case PhotoPage photo:
                        await photo.CloseAsync();
                        break;
                    case CameraPage camera:
                        await camera.StopAsync();
                        break;
                    case EncryptPage encrypt:
                        if (encrypt.IsWaiting) encrypt.Abandon();
                        else await encrypt.CancelAsync();
                        break;
                    case SharePage share:
                        await share.CancelAsync();
                        break;
                    case OpenFilePage file:
                        file.Forget();
                        break;
                }
                // A page that popped itself on close is not popped again, which would remove the
                // page beneath.
                if (navigation.ModalStack.LastOrDefault() == top) await navigation.PopModalAsync(false);
            }

            // An unlock page with no library behind it is kept as it is.
            if (library != null || shown is not UnlockPage) window.Page = new UnlockPage();
        }
        finally { IsLocking = false; }

        // The library's own work ends before its password goes; the window no longer shows it.
        while (library is { IsCopying: false } && (library.IsJobRunning || library.IsOpening)) await Task.Delay(Check);
        // The password goes only after the library job has ended.
        library?.ForgetPassword();
        Locked();
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>When the last key or pointer input reached Windows, in <see cref="Environment.TickCount64"/> time.</summary>
    static long? LastInput()
    {
        // Size must be set before the call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return null;
        // Win32 input time is 32-bit. Unsigned subtraction gives its age across wrap-around: tick
        // 100 minus 4294967200 gives 196 ms.
        return Environment.TickCount64 - unchecked((uint)Environment.TickCount - info.Time);
    }
}

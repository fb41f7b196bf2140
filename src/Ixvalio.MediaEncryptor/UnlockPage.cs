using Ixvalio.MediaEncryptor.Core;
using Strings = Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

/// <summary>Создание библиотеки и вход в неё по паролю — один и тот
/// же экран с разными названиями: первый вход создаёт библиотеку.
/// Поверх пароля можно включить вход по отпечатку
/// (<see cref="BiometricUnlock"/>).</summary>
public partial class UnlockPage : ContentPage
{
    private readonly string _folder;
    private readonly bool _firstRun;
    private readonly bool _hadFiles;
    private readonly bool _second;
    private readonly LibraryPage? _back;
    private bool _unlistable;
    private bool _viaHello;
    private bool _typing;

    private readonly bool _steps;
    private bool _repeatStep;

    public UnlockPage(string? folder = null, bool hadFiles = true,
        bool firstRun = false, bool second = false, LibraryPage? back = null)
    {
        InitializeComponent();

        var context = new PageContext { page = this };
        Loaded += context.FocusPassword;
        svForm.SizeChanged += context.ScrollAfterLayout;
        edPassword.Focused += context.ScrollAfterFocus;
        edRepeat.Focused += context.ScrollAfterFocus;

        _folder = folder ?? LibraryFolder.Get();
        _hadFiles = hadFiles;
        _firstRun = firstRun;
        _second = second;
        _back = back;
        _unlistable = Unlistable.Contains(_folder);
        // Библиотеки в папке нет — это первый запуск, её создают. Папку,
        // которую не перечислить, не проверяют.
        try
        {
            // _hadFiles stays true only if the caller passed true and the folder has files.
            // _firstRun turns true when no library is found. An unlistable folder keeps both
            // values as passed.
            _hadFiles &= _unlistable || LibraryFolder.HasFiles(_folder);
            _firstRun |= !_unlistable && !LibraryFolder.HasLibrary(_folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The folder check can throw here, so the failure is reported when the page appears
            // rather than from the constructor.
            var error = new ErrorContext { ex = ex, owner = new OnceContext { context = context } };
            Appearing += error.owner.once = error.ShowFailure;
        }
        // This is set after the folder check, so the two-step creation follows the final
        // _firstRun, including a library found missing just above.
        _steps = _firstRun;

        if (_second) btCancel.Text = _unlistable
            ? Strings.AppResources.Unlock_ShowNames
            : Strings.AppResources.Second_Unhide;

        bdLogo.IsVisible = !_steps;
        pnSteps.IsVisible = _steps;
        pnRepeat.IsVisible = btGenerate.IsVisible = _firstRun;
        pnHint.IsVisible = !_second;
        if (_steps) ShowStep(false);

        if (!_firstRun)
        {
            lbTitle.Text = Strings.AppResources.Unlock_Title;
            lbText.Text = Strings.AppResources.Unlock_Text;
            lbHint.Text = LibraryFolder.ReadHint(_folder) is { } hint
                ? string.Format(Strings.AppResources.Unlock_Hint, hint)
                : null;
            lbHint.IsVisible = lbHint.Text != null;
        }
        (btHello.Text, lbRemember.Text) = BiometricUnlock.Labels();

        if (!_steps) btSubmit.Text = _firstRun
            ? Strings.AppResources.Unlock_Create
            : Strings.AppResources.Onboarding_Open;

        lbNote.IsVisible = _firstRun;

        btOpenFile.IsVisible = !_firstRun;

        pnInMemory.IsVisible = _steps && !_second;

        btCancel.IsVisible = _second || _unlistable;

        btChangeFolder.IsVisible = _firstRun || _unlistable;

        lbFolder.Text = LibraryFolder.NameOf(_folder);
        pnFolder.IsVisible = _firstRun || _unlistable;

        // This is the default error text for the current state. It stays hidden until ShowError,
        // which may replace it.
        lbError.Text = !_firstRun && _hadFiles && _unlistable
            ? Strings.AppResources.Unlock_Empty
            : !_firstRun && _hadFiles
                ? Strings.AppResources.Unlock_Unreadable
                : Strings.AppResources.Unlock_Mismatch;
        lbError.IsVisible = false;

        // Fire and forget: the fingerprint button and password field settle after the availability
        // check finishes.
        _ = ShowHelloAsync();
    }

    /// <summary>Страница библиотеки, с которой пришли на этот экран.</summary>
    internal LibraryPage? Back => _back;

    /// <summary>Идёт ли сейчас расшифровка библиотеки.</summary>
    internal bool IsWorking => aiBusy.IsRunning;

    // --- вход по паролю ----------------------------------------- ---

    private async void Submit_Clicked(object? sender, EventArgs e)
    {
        // The flag is read and reset before any early return, so a later manual submit is never
        // taken for a fingerprint entry.
        var viaHello = _viaHello;
        _viaHello = false;

        // A folder that cannot be listed never gets a scan, and the busy check stops a second scan
        // from starting while one is running.
        if (_unlistable || aiBusy.IsRunning) return;

        var text = edPassword.Text ?? string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            ShowError(Strings.AppResources.Unlock_Empty);
            return;
        }

        // Пароль создают дважды: на первом шаге его вводят, на втором
        // повторяют.
        if (_steps && !_repeatStep)
        {
            // A repeat that already matches, as after Use_Clicked fills both fields, is kept. Any
            // other repeat text is cleared so stale input never carries over.
            if (edRepeat.Text != text) edRepeat.Text = string.Empty;
            ShowStep(true);
            edRepeat.Focus();
            return;
        }

        // A mismatch on creation clears both fields and starts over from step one.
        if (_firstRun && text != edRepeat.Text)
        {
            if (_steps)
            {
                edPassword.Text = edRepeat.Text = string.Empty;
                ShowStep(false);   // вернуться к первому шагу
                edPassword.Focus();
            }
            ShowError(Strings.AppResources.Unlock_Mismatch);
            return;
        }

        SetBusy(true);

        // Every failure path below disposes this password. On success it passes to the new
        // LibraryPage and is not disposed here.
        var password = new LibraryPassword(text);
        List<LibraryItem> items;
        int unreadable;
        try
        {
            (items, unreadable) = await Task.Run(() =>
                (MediaLibrary.Scan(_folder, password, out var n), n));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Диск отвалился или файлы недоступны — это не ошибка в
            // пароле, и говорить «неверный пароль» тут нельзя.
            Telemetry.Error(ex, "unlock");
            password.Dispose();
            SetBusy(false);
            ShowError(ex.Message);
            return;
        }

        // Для второй библиотеки вердикт не выносят.
        var verdict = _second
            ? UnlockVerdict.Open
            : MediaLibrary.Judge(items, unreadable, _hadFiles);

        // Emptied always restarts. Any other non-Open result restarts only during creation. The
        // new page reads the folder again and starts with hadFiles false.
        if (verdict == UnlockVerdict.Emptied || (verdict != UnlockVerdict.Open && _firstRun))
        {
            // Чужая библиотека или неудача при создании — всё заново,
            // на новой странице.
            password.Dispose();
            Window.Page = new UnlockPage(null, false);
            return;
        }

        // Неверный пароль, набранный вручную, записывают в журнал входов.
        if (verdict == UnlockVerdict.WrongPassword && !viaHello && !_firstRun)
            LoginJournal.Record(_folder);

        // The password filled in from the fingerprint store is not left in the field after a
        // failed entry.
        if (verdict != UnlockVerdict.Open && viaHello)
            edPassword.Text = string.Empty;

        // Сохранённый для отпечатка пароль не подошёл — его забывают и
        // дают ввести пароль вручную.
        if (verdict == UnlockVerdict.WrongPassword && viaHello)
        {
            BiometricUnlock.Forget(_folder);
            btHello.IsVisible = false;
            pnRemember.IsVisible = true;
            ShowPassword(true);
        }

        if (verdict != UnlockVerdict.Open)
        {
            password.Dispose();
            SetBusy(false);
            string message;
            switch (verdict)
            {
                case UnlockVerdict.WrongPassword:
                    message = Strings.AppResources.Unlock_Wrong; break;
                case UnlockVerdict.Untied:
                    message = Strings.AppResources.Unlock_Untied; break;
                default:
                    // If any item has no Info and is neither damaged nor untied, the message says
                    // the password may be wrong.
                    message = items.Any(item => item.Info == null && !item.Damaged && !item.Untied)
                        ? Strings.AppResources.Unlock_UnreadableOrWrong
                        : Strings.AppResources.Unlock_Unreadable;
                    break;
            }
            ShowError(message);
            return;
        }

        // Подсказку к паролю записывают при создании библиотеки; не
        // удалось записать — вход от этого не страдает.
        if (_firstRun && !_second)
        {
            // A failed hint write is ignored and does not block opening.
            try { LibraryFolder.WriteHint(_folder, edHint.Text); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Запомнить пароль для входа по отпечатку, если об этом попросили.
        if (pnRemember.IsVisible && cbRemember.IsChecked)
        {
            try
            {
                // If saving for fingerprint entry fails, the user gets an alert, but the library
                // still opens with the typed password.
                await BiometricUnlock.SaveAsync(_folder, text);
            }
            catch (Exception ex)
            {
                Telemetry.Error(ex, "unlock");
                await DisplayAlertAsync(Strings.AppResources.Unlock_RememberFailedTitle,
                    string.Format(Strings.AppResources.Unlock_RememberFailed, ex.Message),
                    Strings.AppResources.Journal_Ok);
            }
        }

        // The library page we came from drops its password before this page is replaced.
        _back?.ForgetPassword();

        // При первом запуске в журнале входов ещё нет ничего.
        Window.Page = new LibraryPage(_folder, password, items,
            _firstRun ? null : LoginJournal.Take(_folder));
    }

    /// <summary>Показать вход по отпечатку, если он доступен и пароль
    /// этой библиотеки сохранён.</summary>
    private async Task ShowHelloAsync()
    {
        bool hello;
        // With no fingerprint entry, the password field is re-shown only if the fingerprint button
        // was showing.
        if (_second || _unlistable || !await BiometricUnlock.IsAvailableAsync())
        {
            if (btHello.IsVisible)
            {
                btHello.IsVisible = false;
                ShowPassword(true);
            }
            return;
        }

        // Отпечатки в системе поменяли — сохранённый пароль забыт, и об
        // этом говорят сразу.
        if (!_firstRun && await BiometricUnlock.ForgetIfEnrollmentChangedAsync(_folder))
            ShowError(Strings.AppResources.Unlock_EnrollmentChanged);

        hello = !_firstRun && await BiometricUnlock.IsSavedAsync(_folder);

        btHello.IsVisible = hello;
        pnRemember.IsVisible = !hello;

        // On desktop, or once the user chose to type, the password field stays visible next to the
        // fingerprint button.
        ShowPassword(!hello || LibraryFolder.IsDesktop || _typing);
    }

    /// <summary>Показать поле пароля и кнопку «Открыть» — или только
    /// вход по отпечатку с кнопкой «ввести пароль». Кнопку отпечатка
    /// при этом красят как главную или как второстепенную.</summary>
    private void ShowPassword(bool shown)
    {
        // Focus is dropped before the field is hidden.
        if (!shown) edPassword.Unfocus();
        lbPassword.IsVisible = edPassword.IsVisible = btSubmit.IsVisible = shown;
        lbHint.IsVisible = shown && !string.IsNullOrEmpty(lbHint.Text);
        btTypePassword.IsVisible = !shown;
        var resources = Application.Current!.Resources;
        btHello.BackgroundColor = shown
            ? Colors.Transparent
            : (Color)resources["Primary"];
        btHello.TextColor = (Color)resources[shown ? "TextPrimary" : "OnPrimary"];
        btHello.BorderWidth = shown ? 1 : 0;
    }

    /// <summary>Шаг создания пароля: первый — ввод, второй — повтор.</summary>
    private void ShowStep(bool repeat)
    {
        _repeatStep = repeat;
        pnSteps.IsVisible = true;
        bxStep2.Color = (Color)Application.Current!.Resources[repeat ? "Primary" : "Outline"];
        btBack.IsVisible = repeat;
        bdLogo.IsVisible = !repeat;
        lbTitle.Text = repeat
            ? Strings.AppResources.Unlock_Repeat
            : _second
                ? Strings.AppResources.Unlock_SecondTitle
                : Strings.AppResources.Unlock_CreateTitle;
        lbText.Text = repeat
            ? Strings.AppResources.Unlock_RepeatText
            : _second
                ? Strings.AppResources.Unlock_SecondText
                : Strings.AppResources.Unlock_CreateText;
        pnInMemory.IsVisible = !repeat && !_second;
        lbPassword.IsVisible = edPassword.IsVisible = btGenerate.IsVisible = !repeat;
        pnStrength.IsVisible = !repeat && !string.IsNullOrEmpty(edPassword.Text);
        // &= only hides the generator on the repeat step. It never reopens a generator the user
        // closed.
        pnGenerator.IsVisible &= !repeat;
        pnRepeat.IsVisible = repeat;
        btSubmit.Text = repeat
            ? Strings.AppResources.Unlock_Create
            : Strings.AppResources.Onboarding_Next;
        lbError.IsVisible = false;
    }

    /// <summary>Перейти от отпечатка к вводу пароля вручную.</summary>
    private void TypePassword_Clicked(object? sender, EventArgs e)
    {
        _typing = true;
        ShowPassword(true);
        edPassword.Focus();
    }

    /// <summary>Вход по отпечатку: сохранённый пароль подставляют в поле
    /// и входят им.</summary>
    private async void Hello_Clicked(object? sender, EventArgs e)
    {
        if (aiBusy.IsRunning) return;

        var password = await BiometricUnlock.UnlockAsync(Window, _folder);
        // Пароля нет — обновить кнопку отпечатка.
        if (password == null)
        {
            await ShowHelloAsync();
            return;
        }

        // Пока ждали отпечаток, успели открыть другое окно или начать вход.
        if (Navigation.ModalStack.Count > 0 || aiBusy.IsRunning) return;

        edPassword.Text = password;
        _viaHello = true;
        // Submit runs directly. _viaHello makes it handle a wrong password as a stale stored one.
        Submit_Clicked(this, EventArgs.Empty);
    }

    private void Remember_Tapped(object? sender, TappedEventArgs e)
        => cbRemember.IsChecked = !cbRemember.IsChecked;

    private async void Password_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var text = e.NewTextValue ?? string.Empty;
        // The strength row appears only while creating a library, and only for non-empty text.
        pnStrength.IsVisible = _firstRun && text.Length > 0;
        if (!pnStrength.IsVisible) return;

        // Появление строки сдвигает низ; поле может уже стоять у самой
        // границы видимой части, и подсказка залезет под него.
        await ScrollToBottomAsync();

        var (fraction, label, resource) = PasswordAdvisor.Rate(text) switch
        {
            PasswordStrength.Weak => (1.0 / 3, Strings.AppResources.Unlock_StrengthWeak, "Danger"),
            PasswordStrength.Medium => (2.0 / 3, Strings.AppResources.Unlock_StrengthMedium, "Warning"),
            _ => (1.0, Strings.AppResources.Unlock_StrengthGood, "Primary")
        };
        pbStrength.Progress = fraction;
        // Подпись красят в цвет полоски.
        pbStrength.ProgressColor = lbStrength.TextColor =
            (Color)Application.Current!.Resources[resource];
        lbStrength.Text = label;
    }

    private void Generate_Clicked(object? sender, EventArgs e)
    {
        edGenerated.Text = PasswordAdvisor.Generate();
        pnGenerator.IsVisible = true;
        lbCopied.IsVisible = false;
    }

    private async void Copy_Clicked(object? sender, EventArgs e)
    {
        await Clipboard.Default.SetTextAsync(edGenerated.Text);
        lbCopied.IsVisible = true;
    }

    private void Use_Clicked(object? sender, EventArgs e)
    {
        // Both fields get the generated password, so the repeat step passes without retyping.
        edPassword.Text = edRepeat.Text = edGenerated.Text;
        pnGenerator.IsVisible = false;
    }

    /// <summary>Выбрать другую папку библиотеки и начать вход заново.</summary>
    private async void ChangeFolder_Clicked(object? sender, EventArgs e)
    {
        var picked = await LibraryFolder.PickAsync(Window);
        if (picked == null) return;

        LibraryFolder.Set(picked);
        _back?.ForgetPassword();
        // The page rebuilds for the newly set folder. hadFiles false means an empty folder is not
        // reported as unreadable.
        Window.Page = new UnlockPage(null, false);
    }

    /// <summary>
    /// This goes back to the library page if there is one, otherwise to a fresh unlock page.
    /// </summary>
    private void Cancel_Clicked(object? sender, EventArgs e)
        => Window.Page = (Page?)_back ?? new UnlockPage(null, false);

    /// <summary>Выбрать и открыть отдельный файл.</summary>
    private async void OpenFile_Clicked(object? sender, EventArgs e)
    {
        if (aiBusy.IsRunning) return;
        try
        {
            await OpenFilePage.PickAsync(Navigation);
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "unlock");
            ShowError(ex.Message);
        }
    }

    /// <summary>Вернуться к первому шагу.</summary>
    private void Back_Clicked(object? sender, EventArgs e)
    {
        ShowStep(false);
        edPassword.Focus();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back is swallowed while decryption runs, so the page cannot be left mid-scan.
        if (aiBusy.IsRunning) return true;
        if (_repeatStep)
        {
            Back_Clicked(this, EventArgs.Empty);
            return true;
        }
        if (_second)
        {
            Cancel_Clicked(this, EventArgs.Empty);
            return true;
        }
        return base.OnBackButtonPressed();
    }

    /// <summary>Прокрутить форму до конца, чтобы строка под полем
    /// пароля была видна.</summary>
    private async Task ScrollToBottomAsync()
    {
        // Только пока вводят пароль и кнопка «Открыть» видна.
        if (!edPassword.IsFocused && !edRepeat.IsFocused || !btSubmit.IsVisible) return;

        // Example: content 900 tall in a 600-tall view gives 300. Content shorter than the view
        // gives 0 and no scroll.
        var top = Math.Max(0, svForm.ContentSize.Height - svForm.Height);
        if (top > 0) await svForm.ScrollToAsync(0, top, animated: false);
    }

    private void ShowError(string message)
    {
        lbError.Text = message;
        lbError.IsVisible = true;
    }

    /// <summary>Показать или снять индикатор работы; пока он идёт,
    /// управление на странице заблокировано.</summary>
    private void SetBusy(bool busy)
    {
        lbError.IsVisible = false;

        // Пока идёт расшифровка, вход по отпечатку тоже недоступен.
        btHello.IsEnabled = !busy;
        // Everything that could start another action or change the input is disabled together with
        // the fingerprint button.
        btSubmit.IsEnabled = btOpenFile.IsEnabled = edPassword.IsEnabled = edRepeat.IsEnabled = edHint.IsEnabled =
            btChangeFolder.IsEnabled = cbRemember.IsEnabled = btBack.IsEnabled = btCancel.IsEnabled =
            btTypePassword.IsEnabled = !busy;
        aiBusy.IsVisible = aiBusy.IsRunning = busy;
    }
}

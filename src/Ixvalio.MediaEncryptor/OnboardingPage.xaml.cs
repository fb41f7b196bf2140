/*
 * Runs a first-run tour as one page that redraws a single set of controls for each of five screens
 * built in the constructor from localized resources, with some lines chosen by platform, idiom and
 * key bindings. Buttons, swipes and the hardware back button all lead to Move, which calls Show,
 * or to Finish; Escape also calls Finish. Finish records the tour as shown, then either pops this
 * modal page or replaces the window's page with UnlockPage, depending on the flag given at
 * construction.
 */
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Devices;
using System.Globalization;

namespace Ixvalio.MediaEncryptor;

/// <summary>Five swipeable screens introducing password, encrypt, view, share and lock, with Skip and Back
/// chrome so the user can finish (or leave) at any point.</summary>
public partial class OnboardingPage : ContentPage
{
  /// <summary>
  /// Each entry holds an icon file, a title, a body text and an optional extra line; a null Extra
  /// hides the extra label.
  /// </summary>
  private readonly (string Icon, string Title, string Text, string? Extra)[] _screens;
  private readonly bool _again;
  private readonly Microsoft.Maui.Controls.Shapes.Ellipse[] _dots;
  private int _index;
  private bool _closing;

  public OnboardingPage(bool again = false)
  {
    InitializeComponent();
    _again = again;
    // Only on Android and iOS does the encrypt screen get the camera line.
    var mobile = DeviceInfo.Platform == DevicePlatform.Android || DeviceInfo.Platform == DevicePlatform.iOS;
    // The lock screen gets its desktop line only on desktop, and only when the Boss action has at
    // least one key label.
    _screens =
    [
      ("logo.png", AppResources.Onboarding_PasswordTitle, AppResources.Onboarding_PasswordText, null),
      ("shield.png", AppResources.Onboarding_EncryptTitle, AppResources.Onboarding_EncryptText, mobile ? AppResources.Onboarding_Camera : null),
      ("tab_albums_on.png", AppResources.Onboarding_ViewTitle, DeviceInfo.Idiom == DeviceIdiom.Phone ? AppResources.Onboarding_ViewPhone : AppResources.Onboarding_ViewOther, null),
      ("key.png", AppResources.Onboarding_ShareTitle, AppResources.Onboarding_ShareText, null),
      ("lock.png", AppResources.Onboarding_LockTitle, string.Format(CultureInfo.CurrentCulture, AppResources.Onboarding_LockText, BiometricUnlock.Labels().Button), LibraryFolder.IsDesktop && KeyBindings.Labels(KeyAction.Boss) is { Length: > 0 } keys ? string.Format(CultureInfo.CurrentCulture, AppResources.Onboarding_LockDesktop, keys) : null),
    ];
    var outline = (Color)Application.Current!.Resources["Outline"];
    // One 8-unit dot per screen, so the dot count always matches the number of screens.
    _dots = _screens.Select(_ => new Microsoft.Maui.Controls.Shapes.Ellipse { WidthRequest = 8, HeightRequest = 8, Fill = outline }).ToArray();
    foreach (var dot in _dots) pnDots.Add(dot);
    if (!LibraryFolder.IsDesktop)
    {
      bdTile.HorizontalOptions = LayoutOptions.Center;
      lbTitle.HorizontalTextAlignment = lbText.HorizontalTextAlignment = lbExtra.HorizontalTextAlignment = TextAlignment.Center;
    }
    this.OnEscape(Finish);
    this.OnKey(KeyAction.Boss, () => AppLock.Boss(Window));
    Show(0);
  }

  /// <summary>Onboarding is due on first launch for a (like-new) library that has nothing in it yet,
  /// and only if it hasn't been shown before.</summary>
  internal static bool IsDue
  {
    get
    {
      if (AppSettings.OnboardingShown) return false;
      // Any existing .lenc file means the library is in use, so the tour is not due; an unreadable
      // folder also gives false instead of an error.
      try { return !Directory.EnumerateFiles(LibraryFolder.Get(), "*.lenc").Any(); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
  }

  private void Show(int index)
  {
    _index = index;
    var (icon, title, text, extra) = _screens[index];
    var res = Application.Current!.Resources;
    var first = index == 0; // the logo first, in a tile as the rest
    imIcon.Source = icon;
    // A size request of -1 clears the request so the logo keeps its own size, while the other
    // icons are fixed at 40.
    imIcon.WidthRequest = imIcon.HeightRequest = first ? -1 : 40;
    bdTile.BackgroundColor = (Color)res[first ? "Primary" : "Surface"];
    bdTile.StrokeThickness = first ? 0 : 1;
    lbTitle.Text = title;
    lbText.Text = text;
    lbExtra.Text = extra;
    lbExtra.IsVisible = extra != null;
    var last = index == _screens.Length - 1;
    btSkip.IsVisible = !last;
    btBack.IsVisible = index > 0;
    btNext.Text = last ? (_again ? AppResources.Onboarding_Done : AppResources.Onboarding_Start) : AppResources.Onboarding_Next;
    for (var i = 0; i < _dots.Length; i++) _dots[i].Fill = (Color)res[i == index ? "Primary" : "Outline"];
    // The fade runs without being awaited; Next_Clicked reads this opacity to tell whether the
    // fade has finished.
    pnScreen.Opacity = 0;
    _ = pnScreen.FadeToAsync(1, length: 150);
  }

  private void Move(int step)
  {
    var next = _index + step;
    // Out-of-range steps do nothing: with five screens, Next from index 4 gives 5, which fails the
    // check.
    if (next >= 0 && next < _screens.Length) { Show(next); SemanticScreenReader.Default.Announce(_screens[next].Title); }
  }

  private void Next_Clicked(object? sender, EventArgs e)
  {
    // A Next tap that lands while the last screen is still fading in only calls Move(1), which
    // does nothing, so a fast double tap does not also finish.
    if (_index == _screens.Length - 1 && pnScreen.Opacity == 1) Finish();
    else Move(1);
  }

  private void Back_Clicked(object? sender, EventArgs e) => Move(-1);

  private void Skip_Clicked(object? sender, EventArgs e) => Finish();

  private void Screen_SwipedLeft(object? sender, SwipedEventArgs e) => Move(1);

  private void Screen_SwipedRight(object? sender, SwipedEventArgs e) => Move(-1);

  /// <summary>Marks the app as past its first run and leaves: into the app from first launch, or
  /// just back from settings on a repeat. Idempotent, because keys and buttons can race.</summary>
  private async void Finish()
  {
    // The flag makes later calls return at once, so the setting is written and navigation happens
    // only once.
    if (_closing) return;
    _closing = true;
    AppSettings.OnboardingShown = true;
    if (_again) await Navigation.PopModalAsync();
    else Window.Page = new UnlockPage(null, true);
  }

  /// <summary>
  /// Returning true keeps the system from closing the page: Back steps to the previous screen, or
  /// finishes on the first screen.
  /// </summary>
  protected override bool OnBackButtonPressed() { if (_index > 0) Move(-1); else Finish(); return true; }
}

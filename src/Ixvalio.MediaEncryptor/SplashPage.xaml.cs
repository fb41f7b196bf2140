/*
 * Shows the support site host and app version, fades in the name and footer panels together over
 * 250 ms, waits one second, then replaces the window's page with onboarding or unlock.
 */
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Ixvalio.MediaEncryptor;

public partial class SplashPage : ContentPage
{
    public SplashPage()
    {
        InitializeComponent();
        lbSite.Text = HelpPage.SupportUri.Host;
        lbVersion.Text = string.Format(AppResources.Splash_Version, AppInfo.Current.VersionString);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await Task.WhenAll(
            pnName.FadeToAsync(1, 250),
            pnFooter.FadeToAsync(1, 250));

        await Task.Delay(1000);

        // If another page already took over the window during the fade and delay, it is left in
        // place.
        if (Window?.Page == this)
            Window.Page = OnboardingPage.IsDue ? new OnboardingPage(false) : new UnlockPage(null, true);
    }
}

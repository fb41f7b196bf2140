/*
 * Shows a modal paywall that lists purchasable plans and lets a caller await its dismissal.
 * ShowAsync pushes the page and waits on a completion source, which is set by Close_Clicked after
 * popping or by Unloaded once the page has left the modal stack. While loaded, the page follows
 * Purchases.Changed to rebuild its plan buttons. It closes itself as soon as Purchases.IsPro is
 * true.
 */
using System.Runtime.CompilerServices;
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

public partial class ProPage : ContentPage
{
    private static readonly Uri TermsUri = new("https://mediaencryptor.example/terms");
    private static readonly Uri PrivacyUri = new("https://mediaencryptor.example/privacy");

    /// <summary>
    /// Completed by Close_Clicked or Unloaded, whichever runs first; TrySetResult makes the later
    /// call a no-op.
    /// </summary>
    private readonly TaskCompletionSource _closed = new();
    private bool _closing;

    private ProPage()
    {
        InitializeComponent();
        PageKeys.OnEscape(this, () => Close_Clicked(this, EventArgs.Empty));
        lbNote.Text = Purchases.Note;
        lbTerms.Text = Purchases.Terms;
        btRestore.Text = Purchases.RestoreText;
        SemanticProperties.SetDescription(btRestore, btRestore.Text);
        // Removing the handler before adding it keeps a repeated Loaded from subscribing ShowPlans
        // twice.
        Loaded += (_, _) => { Purchases.Changed -= ShowPlans; Purchases.Changed += ShowPlans; ShowPlans(); };
        Unloaded += (_, _) =>
        {
            Purchases.Changed -= ShowPlans;
            // An unload while the page is still on the modal stack does not end ShowAsync's wait.
            if (!Navigation.ModalStack.Contains(this))
            {
                _closed.TrySetResult();
            }
        };
    }

    public static async Task ShowAsync(Page over)
    {
        Telemetry.Track("paywall_shown");
        var page = new ProPage();
        // Not awaited; refreshed plans reach the page through Purchases.Changed and ShowPlans.
        Purchases.RefreshAsync();
        try { await over.Navigation.PushModalAsync(page); }
        catch (Exception e) { Telemetry.Error(e, "purchase"); return; }
        // Returns when the page closes, not when the push finishes.
        await page._closed.Task;
    }

    private void ShowPlans()
    {
        if (Purchases.IsPro) { Close_Clicked(this, EventArgs.Empty); return; }
        pnPlans.Clear();
        foreach (var plan in Purchases.Plans)
        {
            var button = new Button { Text = Purchases.PlanText(plan), MinimumHeightRequest = 48 };
            SemanticProperties.SetDescription(button, button.Text);
            button.Clicked += async (_, _) => await RunAsync(() => Purchases.BuyAsync(this, plan));
            pnPlans.Add(button);
        }
    }

    private async void Restore_Clicked(object sender, EventArgs e) =>
        await RunAsync(() => Purchases.RestoreAsync(this));

    // Link taps only hand the system browser the fixed site URLs; no payment logic here.
    private async void Terms_Clicked(object sender, EventArgs e) => await OpenAsync(TermsUri);
    private async void Privacy_Clicked(object sender, EventArgs e) => await OpenAsync(PrivacyUri);

    private static async Task OpenAsync(Uri uri)
    {
        try { await Launcher.Default.OpenAsync(uri); }
        catch (Exception exception) { Telemetry.Error(exception, "purchase"); }
    }

    private async void Close_Clicked(object sender, EventArgs e)
    {
        // Pops only once, and only when this page is the top modal, so a modal above it is never
        // popped instead.
        if (_closing || !ReferenceEquals(Navigation.ModalStack.LastOrDefault(), this)) { return; }
        _closing = true;
        await Navigation.PopModalAsync();
        _closed.TrySetResult();
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Disabling the page blocks repeated taps while a purchase runs; finally re-enables it
        // even when the action throws.
        IsEnabled = false;
        try { await action(); }
        finally { IsEnabled = true; }
        // A purchase or restore that grants Pro closes the page; the guard in Close_Clicked
        // absorbs a second close from ShowPlans.
        if (Purchases.IsPro) { Close_Clicked(this, EventArgs.Empty); }
    }
}

using System.Globalization;
using System.Security.Cryptography;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.InAppBilling;
using WinRT.Interop;

namespace Ixvalio.MediaEncryptor;

// Pro entitlement: buying in the browser, entering a signed key, and reading store records.
internal static class Purchases
{
    // The store product for the lifetime purchase.
    public const string ProductId = "app.ixvalio.mediaencryptor.pro";

    // The two subscription lengths.
    const string YearId = "app.ixvalio.mediaencryptor.pro.yearly";
    const string MonthId = "app.ixvalio.mediaencryptor.pro.monthly";

    /// <summary>What can be bought, in the order the purchase page shows it.</summary>
    public static readonly Plan[] Plans = [Plan.Year, Plan.Lifetime];

    // How long a subscription record with no expiry date is trusted for.
    static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    /// <summary>The longest media the free edition opens; Pro takes any length.</summary>
    public static readonly TimeSpan FreeLimit = TimeSpan.FromMinutes(5);

    const string ProKey = "Pro";
    const string ProUntilKey = "ProUntil";

    // Where each plan is bought.
    static readonly Uri BuyUri = new("https://license.ixvalio.app/buy");
    static readonly Uri BuyYearlyUri = new("https://license.ixvalio.app/buy/yearly");

    // The public half of the signing key, for verifying a key on this machine.
    const string LicensePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwtPnwh/h78AR6QeK4WttLd81/tdVT4DU8tbE1vVta03uVATaHKbwWCZDKZFTPGIjLGBTsFUxQ6KousPnuw6Acw==";

    // The store is asked one thing at a time.
    static readonly SemaphoreSlim Gate = new(1, 1);

    // When a refresh was last asked for because the purchase was nearly over.
    static DateTime _lastEndingAsk;

    // The store's local price for each plan, while one is known.
    static IReadOnlyDictionary<Plan, string> _prices = new Dictionary<Plan, string>();

    static Purchases()
    {
        // The store's dialogs need the app's window to sit over.
        InAppBillingImplementation.WindowHandleProvider = () =>
        {
            var window = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView
                as Microsoft.UI.Xaml.Window;
            // Before any window exists the store gets a zero handle.
            return window == null ? IntPtr.Zero : WindowNative.GetWindowHandle(window);
        };
    }

    /// <summary>Fired when the Pro state changes.</summary>
    public static event Action? Changed;

    /// <summary>Whether Pro is in effect: a lifetime purchase, or a purchase not yet expired.</summary>
    public static bool IsPro
    {
        get
        {
            return Lifetime || DateTime.UtcNow < ProUntil;
        }
    }

    /// <summary>Whether a lifetime purchase has been made.</summary>
    static bool Lifetime
    {
        get => Preferences.Default.Get(ProKey, false);
        set => Preferences.Default.Set(ProKey, value);
    }

    /// <summary>The date a purchase covers until, in UTC.</summary>
    static DateTime ProUntil
    {
        // With nothing stored this is zero ticks, the earliest possible date, so IsPro falls back
        // to Lifetime alone.
        get => new(Preferences.Default.Get(ProUntilKey, 0L), DateTimeKind.Utc);
        set => Preferences.Default.Set(ProUntilKey, value.Ticks);
    }

    /// <summary>A plan named the way the purchase page lists it, with its price once known.</summary>
    public static string PlanText(Plan plan)
    {
        var name = plan switch
        {
            Plan.Year => AppResources.Purchase_PlanYear,
            Plan.Month => AppResources.Purchase_PlanMonth,
            _ => AppResources.Purchase_PlanLifetime,
        };

        // Until a price is known the plan shows its name alone.
        return _prices.TryGetValue(plan, out var price)
            ? string.Format(CultureInfo.CurrentCulture, AppResources.Purchase_PlanPrice, name, price)
            : name;
    }

    /// <summary>The label for entering a key.</summary>
    public static string RestoreText => AppResources.Purchase_EnterKey;

    /// <summary>What sits under the buttons.</summary>
    public static string Note => AppResources.Purchase_NoteWebsite;

    /// <summary>The terms line on the purchase page.</summary>
    public static string Terms => AppResources.Purchase_TermsWebsite;

    /// <summary>The Help answer about Pro.</summary>
    public static string HelpPro => AppResources.Help_A6Website;

    /// <summary>The Help answer about privacy.</summary>
    public static string HelpPrivacy => AppResources.Help_A7Website;

    /// <summary>Whether a file this long may be opened.</summary>
    public static bool Allows(TimeSpan duration) =>
        IsPro || duration < FreeLimit + TimeSpan.FromSeconds(1);

    /// <summary>Whether the purchase page offers key entry: only without a lifetime purchase.</summary>
    public static bool TakesKey => !Lifetime;

    /// <summary>Ask for fresh terms when a purchase ends within a week or ended within the
    /// grace period.  Fire and forget, at most once every ten minutes
    /// (<see cref="_lastEndingAsk"/>).</summary>
    public static void RefreshIfEnding()
    {
        // _lastEndingAsk starts at its default, so the first call always gets past this check.
        if (DateTime.UtcNow - _lastEndingAsk < TimeSpan.FromMinutes(10)) return;

        var left = ProUntil - DateTime.UtcNow;
        // Asks only in the window from seven days before the end to the grace period after it. An
        // end three days ago gives left = -3 days, which is still asked; one fifteen days ago is
        // not. A stored value of zero ticks means no dated purchase was ever recorded.
        if (Lifetime || ProUntil == default || left >= TimeSpan.FromDays(7) || left <= -Grace) return;

        _lastEndingAsk = DateTime.UtcNow;
        _ = RefreshAsync();
    }

    /// Fire <see cref="Changed"/> so everything showing the Pro state reads it again.
    public static async Task RefreshAsync()
    {
        await Task.CompletedTask;
        Notify();
    }

    /// <summary>Open the shop for a plan in the browser, then ask for the key it sends.</summary>
    public static async Task BuyAsync(Page page, Plan plan)
    {
        Telemetry.Track("buy_tapped", ("plan", plan.ToString().ToLowerInvariant()));
        // Every plan other than Lifetime, Month included, goes to the yearly page.
        var uri = plan == Plan.Lifetime ? BuyUri : BuyYearlyUri;

        bool opened;
        try
        {
            opened = await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "purchase");
            opened = false;
        }

        // The key prompt follows only when the browser opened. Otherwise the link is shown so it
        // can be opened by hand.
        if (opened)
        {
            await EnterKeyAsync(page, "purchase_completed", "buy");
        }
        else
        {
            Telemetry.Track("purchase_failed", ("step", "buy"), ("reason", "browser"));
            await SayAsync(page, string.Format(CultureInfo.CurrentCulture,
                AppResources.Purchase_OpenByHand, uri));
        }
    }

    /// <summary>Enter a key bought earlier.</summary>
    public static async Task RestoreAsync(Page page)
    {
        await EnterKeyAsync(page, "purchase_restored", "restore");
    }

    static async Task EnterKeyAsync(Page page, string success, string step)
    {
        string? key;
        try
        {
            key = await page.DisplayPromptAsync(
                AppResources.Purchase_EnterKey, AppResources.Purchase_KeyPrompt,
                AppResources.Journal_Ok, AppResources.Player_Cancel, initialValue: "");
        }
        catch (Exception ex)
        {
            Telemetry.Error(ex, "purchase");
            return;
        }

        // A null result means the prompt was cancelled. An empty entry still goes on to be
        // checked.
        if (key == null) return;

        // Verified on this machine against the public half of the signing key.
        using var signingKey = ECDsa.Create();
        signingKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LicensePublicKey), out _);

        string message;
        if (!LicenseKey.TryRead(key, signingKey, out var written))
        {
            Telemetry.Track("purchase_failed", ("step", step), ("reason", "invalid_key"));
            message = AppResources.Purchase_KeyInvalid;
        }
        else if (written == null)
        {
            // A valid key with no date is a lifetime key.
            Lifetime = true;
            Telemetry.Track(success, ("how", "key"));
            message = AppResources.Purchase_Done;
        }
        else
        {
            // The key's date is the last day it covers, so coverage runs to midnight UTC at the
            // end of that day. A key written for the 10th covers until 00:00 UTC on the 11th, and
            // is reported expired from then on.
            var end = written.Value.AddDays(1);
            if (end.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc) <= DateTime.UtcNow)
            {
                Telemetry.Track("purchase_failed", ("step", step), ("reason", "expired_key"));
                message = string.Format(CultureInfo.CurrentCulture,
                    AppResources.Purchase_KeyExpired, written.Value.ToString("d"));
            }
            else
            {
                var until = end.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
                // Only ever extends. Entering an older key never shortens a later end already
                // stored.
                if (until > ProUntil) ProUntil = until;

                Telemetry.Track(success, ("how", "key"));
                message = AppResources.Purchase_Done;
            }
        }

        // Raised on every outcome, failures included, so listeners always read the current state
        // again.
        Notify();
        await SayAsync(page, message);
    }

    /// <summary>Read the store's records for this account: the lifetime purchase first, then
    /// either subscription length.</summary>
    static async Task FindAsync(IInAppBilling billing)
    {
        var lifetime = (await billing.GetPurchasesAsync(ItemType.InAppPurchase))
            .FirstOrDefault(p => Is(p, ProductId));

        // A lifetime record wins, and subscriptions are then not read at all.
        if (lifetime != null)
        {
            Grant(lifetime, true);
            await AcknowledgeAsync(billing, lifetime);
            return;
        }

        var record = (await billing.GetPurchasesAsync(ItemType.Subscription))
            .FirstOrDefault(p => Is(p, YearId) || Is(p, MonthId));

        if (record != null)
        {
            Grant(record, false);
            await AcknowledgeAsync(billing, record);
        }
    }

    /// <summary>Whether a record is purchased or restored, and is for the given product.</summary>
    static bool Is(InAppBillingPurchase purchase, string id) =>
        purchase.State is PurchaseState.Purchased or PurchaseState.Restored &&
        (purchase.ProductId == id || (purchase.ProductIds?.Contains(id) ?? false) ||
         purchase.WindowsExtras?.InAppOfferToken == id);

    /// <summary>Store what a record grants: lifetime, or access until the subscription's
    /// expiry date (or for the grace period when the record has none).</summary>
    static void Grant(InAppBillingPurchase purchase, bool lifetime)
    {
        if (lifetime)
        {
            Lifetime = true;
            return;
        }

        // Unlike a key, a store record replaces the stored end outright, even with an earlier
        // date.
        ProUntil = purchase.WindowsExtras?.ExpirationDateUtc ?? DateTime.UtcNow + Grace;
    }

    /// <summary>Acknowledge a record with the store if it has not been yet.</summary>
    static async Task AcknowledgeAsync(IInAppBilling billing, InAppBillingPurchase purchase)
    {
        // Only a record the store explicitly marks as unacknowledged is finalised. An unknown
        // state is left alone.
        if (purchase.IsAcknowledged != false) return;

        try { await billing.FinalizePurchaseAsync([purchase.TransactionIdentifier]); }
        catch (Exception) { }         // acknowledging is best effort
    }

    /// <summary>One conversation with the store at a time: connect, run the action,
    /// disconnect.</summary>
    static async Task<T> StoreAsync<T>(Func<IInAppBilling, Task<T>> action)
    {
        // Released in the outer finally, so a failed connect or a throwing action never leaves the
        // gate held.
        await Gate.WaitAsync();

        try
        {
            var billing = CrossInAppBilling.Current;

            if (!await billing.ConnectAsync(true))
                throw new InAppBillingPurchaseException(PurchaseError.ServiceUnavailable);

            // Errors while disconnecting are swallowed so they cannot replace the action's own
            // result or exception.
            try { return await action(billing); }
            finally { try { await billing.DisconnectAsync(); } catch (Exception) { } }
        }
        finally { Gate.Release(); }
    }

    /// <summary>Show the user a message over the page, ignoring a page that has gone.</summary>
    static async Task SayAsync(Page page, string message)
    {
        try { await page.DisplayAlertAsync(AppResources.Purchase_Title, message, AppResources.Journal_Ok); }
        catch (Exception) { /* nothing left to show it from */ }
    }

    /// <summary>A short name for why a store request failed.</summary>
    static string FailureReason(Exception ex) =>
        ex is InAppBillingPurchaseException purchase ? purchase.PurchaseError.ToString() : "error";

    /// <summary>Raise <see cref="Changed"/> on the main thread.</summary>
    static void Notify() => MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
}

/// <summary>The SDK's licence certificate, loaded once from the app package and handed to
/// every pipeline the app creates.</summary>
public static class SdkLicense
{
    const string CertificateFile = "MediaBlocksSDK-Release.vflicense";
    static byte[]? _certificate;

    public static async Task ApplyAsync(VisioForge.Core.MediaBlocks.MediaBlocksPipeline pipeline)
    {
        // Read from the package on first use only. Every later pipeline reuses the same bytes.
        if (_certificate == null)
        {
            using var stream = await FileSystem.Current.OpenAppPackageFileAsync(CertificateFile);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            _certificate = memory.ToArray();
        }

        await pipeline.SetLicenseCertificateAsync(_certificate);
    }
}

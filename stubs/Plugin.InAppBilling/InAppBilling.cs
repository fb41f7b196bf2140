// A stand-in for Plugin.InAppBilling: only the types and members the project calls, in the shapes
// it calls them. No store is reached: connecting fails and no purchases are found (unpaid).

namespace Plugin.InAppBilling;

/// <summary>The kind of product a store record is for.</summary>
public enum ItemType
{
    InAppPurchase,
    Subscription,
}

/// <summary>The state of a store record.</summary>
public enum PurchaseState
{
    Purchased,
    Restored,
}

/// <summary>Why a store request failed.</summary>
public enum PurchaseError
{
    ServiceUnavailable,
}

/// <summary>A store request that failed.</summary>
public class InAppBillingPurchaseException : Exception
{
    public InAppBillingPurchaseException(PurchaseError error)
        : base(error.ToString())
    {
        PurchaseError = error;
    }

    public PurchaseError PurchaseError { get; }
}

/// <summary>The Windows store's extra details of a record.</summary>
public class InAppBillingPurchaseWindowsExtras
{
    public string? InAppOfferToken { get; set; }

    public DateTime? ExpirationDateUtc { get; set; }
}

/// <summary>One store record.</summary>
public class InAppBillingPurchase
{
    public PurchaseState State { get; set; }

    public string? ProductId { get; set; }

    public IList<string>? ProductIds { get; set; }

    public InAppBillingPurchaseWindowsExtras? WindowsExtras { get; set; }

    public bool? IsAcknowledged { get; set; }

    public string TransactionIdentifier { get; set; } = "";
}

/// <summary>A conversation with the store.</summary>
public interface IInAppBilling
{
    Task<bool> ConnectAsync(bool enablePendingPurchases = true);

    Task DisconnectAsync();

    Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, CancellationToken cancellationToken = default);

    Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
}

/// <summary>The Windows implementation's settings.</summary>
public class InAppBillingImplementation
{
    /// <summary>Gives the window the store's dialogs sit over.</summary>
    public static Func<IntPtr>? WindowHandleProvider { get; set; }
}

/// <summary>The store this process talks to.</summary>
public static class CrossInAppBilling
{
    /// <summary>No store here.</summary>
    public static IInAppBilling Current { get; } = new Unpaid();

    // No store here: connecting fails and nothing has been bought.
    sealed class Unpaid : IInAppBilling
    {
        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(false);

        public Task DisconnectAsync() => Task.CompletedTask;

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType, CancellationToken cancellationToken = default) =>
            Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());

        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier) =>
            Task.FromResult(transactionIdentifier.Select(id => (id, false)));
    }
}

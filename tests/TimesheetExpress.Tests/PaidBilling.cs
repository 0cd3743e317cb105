// Test-only store: the billing stand-in in stubs/ always answers unpaid; tests that need a subscriber
// put this in its place (CrossInAppBilling.Current = new PaidBilling(...)). Buying works and is
// acknowledged; with an owned product id the store already holds that subscription.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;

namespace TimesheetExpress.Tests
{
    /// <summary>
    /// A store whose purchases live only in its list: ConnectAsync always succeeds, PurchaseAsync
    /// adds a purchase, and AcknowledgePurchaseAsync marks it.
    /// </summary>
    public sealed class PaidBilling : IInAppBilling
    {
        /// <summary>
        /// Passing this id to the constructor makes the store already hold the yearly 4-user
        /// subscription.
        /// </summary>
        public const string Yearly4Users = "timesheetexpress_yearly_4_user_subscription";

        /// <summary>
        /// Filled by the constructor and PurchaseAsync, read by GetPurchasesAsync, and changed in
        /// place by AcknowledgePurchaseAsync.
        /// </summary>
        readonly List<InAppBillingPurchase> purchases = new List<InAppBillingPurchase>();

        /// <summary>
        /// With a product id the store starts with one acknowledged purchase of it; with null it
        /// starts empty.
        /// </summary>
        public PaidBilling(string ownedProductId = null)
        {
            if (ownedProductId != null)
                purchases.Add(Purchase(ownedProductId, acknowledged: true));
        }

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// Echoes each requested id as the product's name and description, with a fixed price.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult(productIds.Select(id => new InAppBillingProduct { ProductId = id, Name = id, Description = id, LocalizedPrice = "$1.00" }));

        /// <summary>
        /// Returns a copied list, so later purchases do not appear in a list already handed out.
        /// </summary>
        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
            Task.FromResult<IEnumerable<InAppBillingPurchase>>(purchases.ToList());

        /// <summary>
        /// Each purchase is new and unacknowledged, with a fresh id and token.
        /// </summary>
        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
        {
            var purchase = Purchase(productId, acknowledged: false);
            purchases.Add(purchase);
            return Task.FromResult(purchase);
        }

        /// <summary>
        /// Marks every purchase holding the token and answers true even if no purchase matches.
        /// </summary>
        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken)
        {
            foreach (var p in purchases.Where(x => x.PurchaseToken == purchaseToken))
                p.IsAcknowledged = true;
            return Task.FromResult(true);
        }

        static InAppBillingPurchase Purchase(string productId, bool acknowledged) => new InAppBillingPurchase
        {
            Id = Guid.NewGuid().ToString("N"),
            ProductId = productId,
            PurchaseToken = Guid.NewGuid().ToString("N"),
            State = PurchaseState.Purchased,
            TransactionDateUtc = DateTime.UtcNow,
            IsAcknowledged = acknowledged,
        };
    }
}

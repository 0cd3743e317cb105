// Stand-in for Plugin.InAppBilling: the store answers "unpaid". Connect succeeds, there are no purchases,
// products are listed with a plain description and price, a purchase fails with
// InAppBillingPurchaseException and acknowledge returns false. CrossInAppBilling.Current is settable so
// that only test code can put its own IInAppBilling in place (null restores the unpaid store).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        InAppPurchase,
        Subscription
    }

    public enum PurchaseState
    {
        Unknown,
        Purchased,
        Canceled,
        Pending,
        PaymentPending
    }

    public enum PurchaseError
    {
        GeneralError,
        UserCancelled,
        BillingUnavailable,
        ItemUnavailable
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public PurchaseState State { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        public bool IsAcknowledged { get; set; }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message = null)
            : base(message ?? error.ToString())
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
        Task<bool> AcknowledgePurchaseAsync(string purchaseToken);
    }

    public static class CrossInAppBilling
    {
        static readonly IInAppBilling Unpaid = new UnpaidBilling();
        static IInAppBilling current;

        public static IInAppBilling Current
        {
            get => current ?? Unpaid;
            set => current = value;
        }
    }

    internal sealed class UnpaidBilling : IInAppBilling
    {
        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// Products come from the ids alone, not from a store, so every id gets a product. The user
        /// count is the number before "_user" (1 if there is none), and the price is 1.99 for ids
        /// containing "monthly" or 19.99 otherwise, times that count. For example, an id holding
        /// "monthly" and "5_user" gives "$9.95".
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
        {
            var products = (productIds ?? new string[0]).Select(id =>
            {
                var users = Regex.Match(id, @"(\d+)_user");
                var count = users.Success ? int.Parse(users.Groups[1].Value) : 1;
                var monthly = id.Contains("monthly");
                var price = (monthly ? 1.99m : 19.99m) * count;
                return new InAppBillingProduct
                {
                    ProductId = id,
                    Name = id,
                    Description = (monthly ? "Monthly" : "Annual") + " subscription, " + count + (count == 1 ? " user" : " users"),
                    LocalizedPrice = "$" + price.ToString("0.00", CultureInfo.InvariantCulture)
                };
            });
            return Task.FromResult<IEnumerable<InAppBillingProduct>>(products.ToList());
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
            => Task.FromResult<IEnumerable<InAppBillingPurchase>>(new List<InAppBillingPurchase>());

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
            => Task.FromException<InAppBillingPurchase>(new InAppBillingPurchaseException(PurchaseError.BillingUnavailable, "Nothing can be bought on this device."));

        public Task<bool> AcknowledgePurchaseAsync(string purchaseToken) => Task.FromResult(false);
    }
}

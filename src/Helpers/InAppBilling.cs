/*
 * Wraps Plugin.InAppBilling subscription calls and derives the app's subscription state from them.
 * Each store operation (products, purchases, active purchase, purchase, acknowledgement) requires
 * internet, connects when the shared IsConnected flag is false, swallows any exception, and
 * disconnects and clears the flag in finally, so a connection is not kept between calls. Extension
 * methods read the period, label and user count from the twenty fixed product ids by substring.
 * UdpdateSubscriptionStatusWithRemindersAync combines team subscription info with the store
 * purchase, acknowledges it, stamps teams and the user with the current period, then saves and
 * pushes; UpdateSubscriptionStatusAsync and its background variant wrap it with message and team
 * loading.
 */
using Claunia.PropertyList;
using Plugin.InAppBilling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimesheetExpress.Interfaces;
using TimesheetExpress.Models;
using Xamarin.Forms;

namespace TimesheetExpress.Helpers
{
    /// <summary>
    /// All members are static, so IsConnected and ByPassBilling are process-wide state shared by
    /// every caller of these helpers.
    /// </summary>
    public static class InAppBilling
    {
        /// <summary>
        /// The monthly single-user id uses a different naming pattern from every other id, which is
        /// why the description and license-count helpers test for BASE_UPGRADE_SUBSCRIPTION_01
        /// separately.
        /// </summary>
        private const string IAP_PRODUCT_MONTHLY_BASE_UPGRADE_01 = "timesheetexpress_monthly_base_upgrade_subscription_01";
        /// <summary>
        /// Monthly ids for 2 to 10 users follow the timesheetexpress_monthly_N_user_subscription
        /// pattern that the parsing helpers rely on.
        /// </summary>
        private const string IAP_PRODUCT_MONTHLY_02 = "timesheetexpress_monthly_2_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_03 = "timesheetexpress_monthly_3_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_04 = "timesheetexpress_monthly_4_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_05 = "timesheetexpress_monthly_5_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_06 = "timesheetexpress_monthly_6_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_07 = "timesheetexpress_monthly_7_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_08 = "timesheetexpress_monthly_8_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_09 = "timesheetexpress_monthly_9_user_subscription";
        private const string IAP_PRODUCT_MONTHLY_10 = "timesheetexpress_monthly_10_user_subscription";
        /// <summary>
        /// Yearly ids for 1 to 10 users follow the timesheetexpress_yearly_N_user_subscription
        /// pattern, so the helpers match YEARLY plus "_N_".
        /// </summary>
        private const string IAP_PRODUCT_YEARLY_01 = "timesheetexpress_yearly_1_user_subscription";
        private const string IAP_PRODUCT_YEARLY_02 = "timesheetexpress_yearly_2_user_subscription";
        private const string IAP_PRODUCT_YEARLY_03 = "timesheetexpress_yearly_3_user_subscription";
        private const string IAP_PRODUCT_YEARLY_04 = "timesheetexpress_yearly_4_user_subscription";
        private const string IAP_PRODUCT_YEARLY_05 = "timesheetexpress_yearly_5_user_subscription";
        private const string IAP_PRODUCT_YEARLY_06 = "timesheetexpress_yearly_6_user_subscription";
        private const string IAP_PRODUCT_YEARLY_07 = "timesheetexpress_yearly_7_user_subscription";
        private const string IAP_PRODUCT_YEARLY_08 = "timesheetexpress_yearly_8_user_subscription";
        private const string IAP_PRODUCT_YEARLY_09 = "timesheetexpress_yearly_9_user_subscription";
        private const string IAP_PRODUCT_YEARLY_10 = "timesheetexpress_yearly_10_user_subscription";

        /// <summary>
        /// When true, AcknowledgePurchase reports success without contacting the store, and the
        /// status update treats the user as subscribed, building a yearly 4-user purchase if the
        /// store returns none.
        /// </summary>
        public static bool ByPassBilling { get; set; }
        /// <summary>
        /// Each store method connects only when this is false, stores the ConnectAsync result here,
        /// and resets it to false after disconnecting in its finally block, so between calls it
        /// reads false.
        /// </summary>
        public static bool IsConnected { get; set; } = false;

        /// <summary>
        /// Returns whether the purchase identified by the token is acknowledged with the store:
        /// true at once in bypass mode or on iOS, false for a null or empty token, and false when
        /// offline, when device settings are missing, when connecting fails or when any store call
        /// throws.
        /// </summary>
        public static async Task<bool> AcknowledgePurchase(string purchaseToken)
        {
            var result = false;
            if (InAppBilling.ByPassBilling || Device.RuntimePlatform == "iOS")
            {
                return true;
            }
            if (String.IsNullOrEmpty(purchaseToken))
            {
                return false;
            }
            // Device settings are required because the outcome is written back to them; without
            // them or without internet no connection is attempted and false is returned.
            if ((Global.Network.IsInternetAvailable) && (Global.DeviceSettings != null))
            {
                IInAppBilling billing = GetIAPBilling();
                try
                {
                    if (!IsConnected)
                    {
                        IsConnected = await billing.ConnectAsync(true);
                    }
                    if (IsConnected)
                    {
                        result = await billing.AcknowledgePurchaseAsync(purchaseToken);
                        // A failed acknowledgement leaves the acknowledge-required flag set on the
                        // device, and a successful one clears it.
                        Global.DeviceSettings.SetAcknowledgeRequired(!result);
                    }
                }
                catch (InAppBillingPurchaseException)
                { }
                catch (Exception)
                { }
                finally
                {
                    // Runs after a swallowed exception as well, so the connection opened above is
                    // closed and the next store call reconnects from scratch.
                    await billing.DisconnectAsync();
                    IsConnected = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the product list shown to the user in a fixed order, monthly 1 to 10 users then
        /// yearly 1 to 10, regardless of the order the store returned. Each found product has its
        /// Description overwritten in place with a label plus its localized price; ids the store
        /// did not return are skipped, and a null input gives an empty list. For example, if the
        /// store returns the yearly 2-user product and then the monthly base upgrade, the result is
        /// the base upgrade labelled "Monthly single license: " plus its price, followed by the
        /// yearly 2-user product.
        /// </summary>
        static List<InAppBillingProduct> CreateOrderedProducts(List<InAppBillingProduct> products)
        {
            var result = new List<InAppBillingProduct>();
            if (products != null)
            {
                // FirstOrDefault keeps only the first match if the store returns the same id more
                // than once.
                var product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_BASE_UPGRADE_01).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly single license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_02).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 2 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_03).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 3 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_04).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 4 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_05).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 5 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_06).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 6 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_07).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 7 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_08).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 8 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_09).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 9 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_MONTHLY_10).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Monthly 10 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                // Yearly products come after all monthly ones and are labelled Annual rather than
                // Monthly.
                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_01).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual single license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_02).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 2 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_03).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 3 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_04).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 4 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_05).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 5 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_06).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 6 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_07).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 7 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_08).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 8 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_09).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 9 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }

                product = products.Where(x => x.ProductId == IAP_PRODUCT_YEARLY_10).FirstOrDefault();
                if (product != null)
                {
                    product.Description = "Annual 10 user license: " + product.LocalizedPrice;
                    result.Add(product);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first subscription purchase that IsPurchaseActive accepts, or null when
        /// offline, when the connection fails, when none qualifies, or when the query or receipt
        /// parsing throws.
        /// </summary>
        public static async Task<InAppBillingPurchase> GetActivePurchase()
        {
            InAppBillingPurchase purchase = null;
            if ((Global.Network.IsInternetAvailable))
            {
                IInAppBilling billing = GetIAPBilling();
                try
                {
                    if (!IsConnected)
                    {
                        IsConnected = await billing.ConnectAsync(true);
                    }
                    if (IsConnected)
                    {
                        //Obtain all of the current purchases:
                        var purchases = (await billing.GetPurchasesAsync(ItemType.Subscription)).ToList();
                        // On Android every returned purchase counts as active, so this is simply
                        // the first one; on iOS each receipt's expiry is checked, and a parsing
                        // exception thrown inside the Where reaches the catch below, giving null.
                        purchase = purchases.Where(x => IsPurchaseActive(x)).Distinct().ToList().FirstOrDefault();
                    }
                }
                catch (InAppBillingPurchaseException)
                { }
                catch (Exception)
                { }
                finally
                {
                    await billing.DisconnectAsync();
                    IsConnected = false;
                }
            }
            return purchase;
        }



        /// <summary>
        /// Every store method obtains the billing client through this accessor, which returns the
        /// plugin's shared current instance.
        /// </summary>
        public static IInAppBilling GetIAPBilling()
        {
            return CrossInAppBilling.Current;
        }

        /// <summary>
        /// Maps a product id to its billing period by case-insensitive substring: ids containing
        /// MONTHLY give OneMonth, YEARLY gives TwelveMonths, and a null product, an empty id or an
        /// id containing neither falls back to OneMonth.
        /// </summary>
        public static SubscriptionPeriod GetPeriod(this InAppBillingProduct product)
        {
            if (product != null)
            {
                var id = product.ProductId;
                if (!String.IsNullOrEmpty(id))
                {
                    var description = id.ToUpper();
                    if (description.Contains("MONTHLY"))
                    {
                        return SubscriptionPeriod.OneMonth;
                    }
                    else if (description.Contains("YEARLY"))
                    {
                        return SubscriptionPeriod.TwelveMonths;
                    }
                }
            }
            return SubscriptionPeriod.OneMonth;
        }

        /// <summary>
        /// Same mapping as the product overload, applied to a purchase's id; for example
        /// timesheetexpress_yearly_3_user_subscription gives TwelveMonths, and a null purchase
        /// gives OneMonth.
        /// </summary>
        public static SubscriptionPeriod GetPeriod(this InAppBillingPurchase purchase)
        {
            if (purchase != null)
            {
                var id = purchase.ProductId;
                if (!String.IsNullOrEmpty(id))
                {
                    var description = id.ToUpper();
                    if (description.Contains("MONTHLY"))
                    {
                        return SubscriptionPeriod.OneMonth;
                    }
                    else if (description.Contains("YEARLY"))
                    {
                        return SubscriptionPeriod.TwelveMonths;
                    }
                }
            }
            return SubscriptionPeriod.OneMonth;
        }

        /// <summary>
        /// Turns a purchase id into a display label such as "ANNUAL : 3 USERS" or "MONTHLY : SINGLE
        /// USER", or "UNKNOWN" for a null purchase, an empty id or an unmatched pattern.
        /// Single-user cases are tested first; the user count is then found by looking for the
        /// number wrapped in underscores.
        /// </summary>
        public static string GetProductDescription(this InAppBillingPurchase purchase)
        {
            if (purchase != null)
            {
                var id = purchase.ProductId;
                if (!String.IsNullOrEmpty(id))
                {
                    var description = id.ToUpper();
                    if (description.Contains("MONTHLY") && description.Contains("BASE_UPGRADE_SUBSCRIPTION_01"))
                    {
                        return "MONTHLY : SINGLE USER";
                    }
                    else if (description.Contains("MONTHLY") && description.Contains("SINGLE"))
                    {
                        return "MONTHLY : SINGLE USER";
                    }
                    else if (description.Contains("MONTHLY") && description.Contains("_1_"))
                    {
                        return "MONTHLY : SINGLE USER";
                    }
                    else if (description.Contains("YEARLY") && description.Contains("SINGLE"))
                    {
                        return "ANNUAL : SINGLE USER";
                    }
                    else if (description.Contains("YEARLY") && description.Contains("_1_"))
                    {
                        return "ANNUAL : SINGLE USER";
                    }
                    // Counts are matched as "_N_" so that the 10-user id, which contains "_10_",
                    // never matches "_1_" above; for timesheetexpress_monthly_10_user_subscription
                    // nothing matches for 2 to 9 and the loop returns "MONTHLY : 10 USERS" at i =
                    // 10.
                    for (int i = 2; i <= 10; i++) 
                    {
                        if (description.Contains("YEARLY") && description.Contains("_" + i.ToString() + "_"))
                        {
                            return "ANNUAL : " + i.ToString() + " USERS";
                        }
                        else if (description.Contains("MONTHLY") && description.Contains("_" + i.ToString() + "_"))
                        {
                            return "MONTHLY : " + i.ToString() + " USERS";
                        }
                    }
                }
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Product counterpart of the purchase label with the same matching rules, except that
        /// yearly products are labelled YEARLY instead of ANNUAL; the loop tests MONTHLY first,
        /// which gives the same result for the known ids since each contains only one of the two
        /// words.
        /// </summary>
        public static string GetProductDescription(this InAppBillingProduct product)
        {
            if (product != null)
            {
                var id = product.ProductId;
                if (!String.IsNullOrEmpty(id))
                {
                    var description = id.ToUpper();
                    if ( description.Contains("MONTHLY") && description.Contains("BASE_UPGRADE_SUBSCRIPTION_01") )
                    {
                        return "MONTHLY : SINGLE USER";
                    }
                    else if (description.Contains("MONTHLY") && description.Contains("SINGLE"))
                    {
                        return "MONTHLY : SINGLE USER";
                    }
                    else if (description.Contains("MONTHLY") && description.Contains("_1_"))
                    {
                        return "MONTHLY : SINGLE USER" ;
                    }
                    else if (description.Contains("YEARLY") && description.Contains("SINGLE"))
                    {
                        return "YEARLY : SINGLE USER";
                    }
                    else if (description.Contains("YEARLY") && description.Contains("_1_"))
                    {
                        return "YEARLY : SINGLE USER";
                    }
                    for (int i = 2; i <= 10; i++) 
                    {
                        if (description.Contains("MONTHLY") && description.Contains("_" + i.ToString() + "_"))
                        {
                            return "MONTHLY : " + i.ToString() + " USERS";
                        }
                        else if (description.Contains("YEARLY") && description.Contains("_" + i.ToString() + "_"))
                        {
                            return "YEARLY : " + i.ToString() + " USERS";
                        }
                    }
                }
            }
            return "UNKNOWN";
        }

        /// <summary>
        /// Returns the number of user licenses encoded in a product id: 1 for the monthly base
        /// upgrade or any SINGLE or "_1_" id, N for a MONTHLY or YEARLY id containing "_N_" with N
        /// from 2 to 10, and 0 for a null product, an empty id or any other id. For
        /// timesheetexpress_yearly_7_user_subscription the uppercased id contains YEARLY and "_7_",
        /// so the loop returns 7.
        /// </summary>
        public static int GetProductLicenseCount(this InAppBillingProduct product)
        {
            if (product != null)
            {
                var id = product.ProductId;
                if (!String.IsNullOrEmpty(id))
                {
                    var description = id.ToUpper();
                    if (description.Contains("MONTHLY") && description.Contains("BASE_UPGRADE_SUBSCRIPTION_01"))
                    {
                        return 1;
                    }
                    else if (description.Contains("MONTHLY") && description.Contains("SINGLE"))
                    {
                        return 1;
                    }
                    else if (description.Contains("MONTHLY") && description.Contains("_1_"))
                    {
                        return 1;
                    }
                    else if (description.Contains("YEARLY") && description.Contains("SINGLE"))
                    {
                        return 1;
                    }
                    else if (description.Contains("YEARLY") && description.Contains("_1_"))
                    {
                        return 1;
                    }
                    for (int i=2; i <= 10; i++)
                    {
                        if (description.Contains("YEARLY") && description.Contains("_" + i.ToString() + "_"))
                        {
                            return i;
                        }
                        else if (description.Contains("MONTHLY") && description.Contains("_" + i.ToString() + "_"))
                        {
                            return i;
                        }
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Fetches subscription product details for all twenty ids and returns them ordered and
        /// labelled by CreateOrderedProducts; the result is an empty list when offline, when the
        /// connection fails or when the query throws.
        /// </summary>
        public static async Task<List<InAppBillingProduct>> GetProducts()
        {
            var products = new List<InAppBillingProduct>();

            if ((Global.Network.IsInternetAvailable))
            {
                IInAppBilling billing = GetIAPBilling();
                try
                {
                    if (!IsConnected)
                    {
                        IsConnected = await billing.ConnectAsync(true);
                    }
                    if (IsConnected)
                    {
                        // The order of this array does not affect the result because
                        // CreateOrderedProducts imposes its own order; an id added here also needs
                        // a matching entry there, or it is dropped from the returned list.
                        var productIds = new string[] { IAP_PRODUCT_MONTHLY_BASE_UPGRADE_01, IAP_PRODUCT_MONTHLY_02, IAP_PRODUCT_MONTHLY_03, IAP_PRODUCT_MONTHLY_04,
                                                    IAP_PRODUCT_MONTHLY_05, IAP_PRODUCT_MONTHLY_06, IAP_PRODUCT_MONTHLY_07, IAP_PRODUCT_MONTHLY_08, IAP_PRODUCT_MONTHLY_09,
                                                    IAP_PRODUCT_MONTHLY_10, IAP_PRODUCT_YEARLY_01, IAP_PRODUCT_YEARLY_02, IAP_PRODUCT_YEARLY_03, IAP_PRODUCT_YEARLY_04,
                                                    IAP_PRODUCT_YEARLY_05, IAP_PRODUCT_YEARLY_06, IAP_PRODUCT_YEARLY_07, IAP_PRODUCT_YEARLY_08, IAP_PRODUCT_YEARLY_09,
                                                    IAP_PRODUCT_YEARLY_10  };
                        //Obtain the available subscription products:
                        products = CreateOrderedProducts( (await billing.GetProductInfoAsync(ItemType.Subscription, productIds)).ToList() );
                    }
                }
                catch (InAppBillingPurchaseException)
                { }
                catch (Exception)
                { }
                finally
                {
                    await billing.DisconnectAsync();
                    IsConnected = false;
                }
            }
            return products;
        }



        /// <summary>
        /// Returns every subscription purchase the store reports, with no activity check, or an
        /// empty list when offline, when the connection fails or when any exception is thrown.
        /// </summary>
        public static async Task<List<InAppBillingPurchase>> GetPurchases()
        {
            var purchases = new List<InAppBillingPurchase>();
            if ( (Global.Network.IsInternetAvailable))
            {
                IInAppBilling billing = GetIAPBilling();
                try
                {
                    if (!IsConnected)
                    {
                        IsConnected = await billing.ConnectAsync(true);
                    }
                    if (IsConnected)
                    {
                        //Obtain all of the current purchases:
                        purchases = (await billing.GetPurchasesAsync(ItemType.Subscription)).ToList();
                    }
                }
                catch (InAppBillingPurchaseException)
                { }
                catch (Exception)
                { }
                finally
                {
                    await billing.DisconnectAsync();
                    IsConnected = false;
                }
            }
            return purchases;
        }



        /// <summary>
        /// Decides whether a store purchase is still in effect. On Android any non-null purchase
        /// counts. On iOS the purchase token is read as a base64 property list whose purchase-info
        /// entry is itself a base64 property list; its expires-date, in milliseconds since
        /// 1970-01-01, is compared with the current UTC time. Any other platform gives false.
        /// </summary>
        static bool IsPurchaseActive(InAppBillingPurchase purchase)
        {
            if (Device.RuntimePlatform == "Android")
            {
                return (purchase != null);
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                if (purchase == null)
                {
                    return false;
                }
                var receiptData = purchase.PurchaseToken;
                if (String.IsNullOrEmpty(receiptData))
                {
                    return false;
                }
                // Malformed base64 throws a FormatException here rather than returning false, and
                // the exception propagates to the catch in GetActivePurchase.
                var requestData = Convert.FromBase64String(receiptData);
                if (!requestData.Any())
                {
                    return false;
                }
                // A property list whose root is not a dictionary makes this cast throw, which also
                // ends in the caller's catch.
                var wholeLoad = (NSDictionary)PropertyListParser.Parse(requestData);
                if (wholeLoad == null)
                {
                    return false;
                }
                var purchaseInfoString = wholeLoad.ObjectForKey("purchase-info").ToString();
                if (String.IsNullOrEmpty(purchaseInfoString))
                {
                    return false;
                }
                var totalInfoData = Convert.FromBase64String(purchaseInfoString);

                var purchaseInfo = (NSDictionary)PropertyListParser.Parse(totalInfoData);
                if (purchaseInfo == null)
                {
                    return false;
                }
                var expireTimeString = purchaseInfo.ObjectForKey("expires-date").ToString();
                if (String.IsNullOrEmpty(expireTimeString))
                {
                    return false;
                }
                // The expiry is a millisecond count; a non-numeric string throws a
                // FormatException.
                var expireTimestamp = Convert.ToInt64(expireTimeString);

                // Adds the milliseconds to the 1970 epoch; for example an expires-date of 86400000
                // yields 1970-01-02 00:00, and the purchase is active only while the current UTC
                // time is earlier than that.
                DateTime offset = new DateTime(1970, 1, 1);
                DateTime date = offset.AddMilliseconds(expireTimestamp);

                var isValid = DateTime.Now.ToUniversalTime() < date;
                return isValid;
            }
            // Platforms other than Android and iOS never report an active purchase.
            return false;
        }

        /// <summary>
        /// Starts a subscription purchase for the given product id and returns the resulting
        /// purchase, or null when offline, when the connection fails, or when the store call
        /// throws, including an InAppBillingPurchaseException.
        /// </summary>
        public static async Task<InAppBillingPurchase> PurchaseItem(string productId)
        {
            InAppBillingPurchase purchase = null;
            if ((Global.Network.IsInternetAvailable))
            {
                IInAppBilling billing = GetIAPBilling();
                try
                {
                    if (!IsConnected)
                    {
                        IsConnected = await billing.ConnectAsync(true);
                    }
                    if (IsConnected)
                    {
                        purchase = await billing.PurchaseAsync(productId, ItemType.Subscription, null);
                    }
                }
                catch (InAppBillingPurchaseException)
                { }
                catch (Exception)
                { }
                finally
                {
                    await billing.DisconnectAsync();
                    IsConnected = false;
                }
            }
            return purchase;
        }

        /// <summary>
        /// Recomputes the user's subscription state and passes it on to teams, the server and the
        /// UI. A null user falls back to Global.CurrentUser, and nothing further happens unless a
        /// user exists, internet is available and IsOnline confirms connectivity. If the user has
        /// no active team subscription, the store's active purchase is looked up and acknowledged
        /// when required. Reminders are then scheduled, and when the subscription changed, the
        /// user's period expired or renewal is forced, teams and the user receive new period dates.
        /// </summary>
        public static async Task UdpdateSubscriptionStatusWithRemindersAync(UserItem user, MessageEventArgs messageArgs = null, bool isForcePeriodRenewal = false )
        {
            // In bypass mode the globals are set to subscribed up front; if the online path below
            // runs, the assignments from subscriptionInfo at its end overwrite them.
            if ( InAppBilling.ByPassBilling )
            {
                Global.AllowSync = true;
                Global.HasSubscription = true;
            }

            if (user == null)
            {
                user = Global.CurrentUser;
            }
            // Here isActive means only that the update can proceed, not that any subscription is
            // active.
            bool isActive = (user != null) && (Global.Network.IsInternetAvailable);

            if (isActive)
            {
                isActive = await Global.Network.IsOnline();
            }
            if (isActive)
            {
                var vmt = ViewModels.ViewModelLocator.TeamListViewModel;
                // Subscription info is retrieved for the current local time, and its fields drive
                // every decision below.
                var subscriptionInfo = await vmt.RetrieveUserSubscriptionInfo(user.Id, DateTime.Now);
                // A user already covered by an active team subscription skips the store lookup and
                // acknowledgement entirely, keeping whatever purchase state the retrieved info
                // holds.
                if (!subscriptionInfo.UserHasActiveTeamSubscription)
                {
                    var p1 = await GetActivePurchase();
                    if (p1 != null)
                    {
                        subscriptionInfo.Purchase = p1;
                    }
                    else
                    {
                        // With no store purchase, bypass mode builds a yearly 4-user purchase
                        // stamped with the current UTC time, records it on the user together with
                        // a matching product, and saves the user to the device.
                        if (ByPassBilling)
                        {
                            var p2 = new InAppBillingPurchase() { ProductId = "timesheetexpress_yearly_4_user_subscription" };
                            var p3 = new InAppBillingProduct() { ProductId = "timesheetexpress_yearly_4_user_subscription", Description = p2.GetProductDescription() };
                            p2.TransactionDateUtc = DateTime.Now.ToUniversalTime();
                            subscriptionInfo.Purchase = p2;
                            user.SetPurchaseData(p3, p2, true);
                            Global.SaveUserToDevice(user);
                        }
                    }

                    // Confirmed means an existing purchase that is already acknowledged, or bypass
                    // mode; a purchase that needs acknowledgement is confirmed only if
                    // AcknowledgePurchase succeeds, which on iOS returns true without a store
                    // call.
                    subscriptionInfo.PurchaseConfirmed = ((subscriptionInfo.PurchaseExists) && (subscriptionInfo.PurchaseAlreadyAcknowledged)) || ByPassBilling;
                    if ( (subscriptionInfo.PurchaseRequiresAcknowledgement) && (!ByPassBilling) )
                    {
                        subscriptionInfo.PurchaseConfirmed = await AcknowledgePurchase(subscriptionInfo.Purchase.PurchaseToken);
                    }
                }
                // Reminders are scheduled on every online run, before and regardless of any period
                // renewal.
                subscriptionInfo.ScheduleReminders(messageArgs);
                // The non-short-circuit | evaluates both operands; the block runs when the
                // subscription changed, the user's period expired or renewal is forced.
                if ( (subscriptionInfo.SubscriptionChanged || subscriptionInfo.UserPeriodExpired) | isForcePeriodRenewal)
                {
                    // Only a confirmed purchase moves the period forward; an unconfirmed one still
                    // reaches the loop further down, which marks every loaded team inactive.
                    if (subscriptionInfo.PurchaseConfirmed)
                    {
                        // The store's UTC transaction time becomes the local start of the
                        // subscription, and CalculateCurrentPeriod derives from it the current
                        // expiry that every team and the user receive.
                        var purchaseDateTime = TimeZoneInfo.ConvertTimeFromUtc(subscriptionInfo.Purchase.TransactionDateUtc, TimeZoneInfo.Local);
                        subscriptionInfo.CalculateCurrentPeriod(purchaseDateTime);
                        // Collects each member across all teams once, excluding the current user,
                        // so someone who belongs to several teams gets a single message.
                        var uniqueMemberIds = new List<string>();

                        if (vmt.TeamList == null)
                        {
                            // Teams are loaded on demand if the view model has not loaded them
                            // yet; if loading still leaves the list null, no team is updated or
                            // messaged.
                            await vmt.RetrieveTeams();
                        }
                        if (vmt.TeamList != null)
                        {
                            foreach (var team in vmt.TeamList)
                            {
                                team.TeamSubscriptionStartDateTime = purchaseDateTime;
                                team.TeamSubscriptionExpiresDateTime = subscriptionInfo.CurrentPeriodExpiresDateTime;

                                // RefreshUI is posted to the main thread because this method can
                                // run on a thread-pool task started by
                                // UpdateSubscriptionStatusBackground.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    team.RefreshUI();
                                });
                                if (team.Members?.Count > 0)
                                {
                                    foreach (var mi in team.Members)
                                    {
                                        if ((mi.MemberId != user.Id) && (uniqueMemberIds.IndexOf(mi.MemberId) == -1))
                                        {
                                            uniqueMemberIds.Add(mi.MemberId);
                                        }
                                    }
                                }
                            }
                        }

                        foreach (var id in uniqueMemberIds)
                        {
                            // Messages are sent one at a time, each awaited before the next.
                            await vmt.DB.SendMessage(id, "One or more teams have been activated by team leader");
                        }

                        user.UserSubscriptionStartDateTime = purchaseDateTime;
                        user.UserSubscriptionExpiresDateTime = subscriptionInfo.CurrentPeriodExpiresDateTime;
                    }
                    // Every loaded team's active flag mirrors PurchaseConfirmed and is saved, so
                    // an unconfirmed purchase deactivates all of them.
                    if (vmt.TeamList != null)
                    {
                        foreach (var team in vmt.TeamList)
                        {
                            team.TeamSubscriptionIsActive = subscriptionInfo.PurchaseConfirmed;
                            await vmt.DB.SaveTeamItem(team);
                        }
                    }
                }
                // Sync permission and the subscription flag follow any active subscription,
                // personal or team, while the user's own flag follows only the confirmed purchase.
                Global.HasSubscription = subscriptionInfo.UserHasAnyActiveSubscription;
                Global.AllowSync = subscriptionInfo.UserHasAnyActiveSubscription;
                user.UserSubscriptionIsActive = subscriptionInfo.PurchaseConfirmed;
                user.UserSubscriptionTeamIsActive = subscriptionInfo.UserHasActiveTeamSubscription;
                // The user is saved first so that the push that follows includes the updated
                // subscription fields.
                await ViewModels.ViewModelLocator.UserItemViewModel.SaveUserItem(user, false, false, true, true);

                await vmt.DB.PushAllAsync();

                // Navigation is re-applied only when the subscription changed, or on every online
                // run in bypass mode.
                if (subscriptionInfo.SubscriptionChanged || ByPassBilling)
                {
                    NavigationHelper.ApplySubscriptionStatus();
                }
            }
        }


        /// <summary>
        /// Runs the optional message and team initialisation for the user and then the subscription
        /// update, with Global.IsSyncing raised for the duration. The finally block clears the flag
        /// even if a step throws, and the exception still propagates to the caller. A null user
        /// skips both initialisations but still reaches the update, which falls back to
        /// Global.CurrentUser.
        /// </summary>
        public static async Task UpdateSubscriptionStatusAsync(UserItem user, bool isAppStarting, bool isRetrieveTeams, bool isRetrieveMessages, bool isForcePeriodRenewal, bool isSilent, bool isFullSync, MessageEventArgs messageArgs = null)
        {
            // Both flag changes are queued to the main thread, so the flag can change slightly
            // after this method starts and after it finishes.
            Device.BeginInvokeOnMainThread(() =>
            {
                Global.IsSyncing = true;
            });
            try
            {
                if (user != null)
                {
                    if (isRetrieveMessages)
                    {
                        await ViewModels.ViewModelLocator.MessageListViewModel.InitializeMessages(user.Id, isSilent: isSilent, isFullSync: isFullSync);
                    }
                    if (isRetrieveTeams)
                    {
                        await ViewModels.ViewModelLocator.TeamListViewModel.InitializeTeams(user.Id, isAppStarting: isAppStarting, isSilent: isSilent, isFullSync: isFullSync, messageArgs: messageArgs);
                    }
                }

                await UdpdateSubscriptionStatusWithRemindersAync(user, messageArgs, isForcePeriodRenewal);
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Global.IsSyncing = false;
                });

            }
        }

        /// <summary>
        /// Starts the full status update on a thread-pool task and returns at once; the task is not
        /// returned, so the caller cannot await it or observe its exceptions, and
        /// isForcePeriodRenewal is always false on this path.
        /// </summary>
        public static void UpdateSubscriptionStatusBackground(UserItem user, bool isAppStarting, bool isRetrieveTeams, bool isRetrieveMessages, bool isSilent, bool isFullSync, MessageEventArgs messageArgs = null)
        {
            Task.Run(async () =>
            {
                await UpdateSubscriptionStatusAsync(user, isAppStarting, isRetrieveTeams, isRetrieveMessages, false, isSilent, isFullSync, messageArgs);
            });
        }

    }
}

/*
 * Derives a user's subscription dates from the billing period of the store product.
 * CalculateSubscriptionStartDateTime works backwards from the stored expiry. SetPurchaseData
 * records a completed purchase on the user and works forwards from the transaction time to set the
 * expiry. Both methods treat a period they do not recognise as one month, so the two stay
 * consistent for the same product.
 */
using System;
using Plugin.InAppBilling;
using TimesheetExpress.Helpers;

namespace TimesheetExpress.Models
{
    public static class UserItemExtensions
    {

        public static DateTime CalculateSubscriptionStartDateTime(this UserItem user)
        {
            if (!string.IsNullOrEmpty(user.UserSubscriptionProductId))
            {
                // The period is looked up from the product id alone; no other product data is
                // passed.
                var period = InAppBilling.GetPeriod(new InAppBillingProduct { ProductId = user.UserSubscriptionProductId });

                DateTime _result;
                // Start equals expiry minus one period. AddMonths clamps to the last valid day, so
                // a round trip through a short month can land a day or more off the original
                // start.
                switch (period)
                {
                    case SubscriptionPeriod.OneMonth:
                        _result = user.UserSubscriptionExpiresDateTime.AddMonths(-1);
                        break;
                    case SubscriptionPeriod.ThreeMonths:
                        _result = user.UserSubscriptionExpiresDateTime.AddMonths(-3);
                        break;
                    case SubscriptionPeriod.SixMonths:
                        _result = user.UserSubscriptionExpiresDateTime.AddMonths(-6);
                        break;
                    case SubscriptionPeriod.TwelveMonths:
                        _result = user.UserSubscriptionExpiresDateTime.AddYears(-1);
                        break;
                    default:
                        // An unrecognised period falls back to one month, matching the forward
                        // calculation in SetPurchaseData.
                        _result = user.UserSubscriptionExpiresDateTime.AddMonths(-1);
                        break;
                }

                return _result;
            }
            else
            {
                // With no product id there is no period to subtract, so the current local time is
                // returned.
                return DateTime.Now;
            }
        }




        public static string SetPurchaseData(this UserItem user, InAppBillingProduct product, InAppBillingPurchase purchase, bool isAcknowledged)
        { 

            // The store reports UTC. The converted local time becomes both the start date and the
            // base for the expiry.
            var _purchaseTransactionDateTime = TimeZoneInfo.ConvertTimeFromUtc(purchase.TransactionDateUtc, TimeZoneInfo.Local);
            // The sortable "s" format (yyyy-MM-ddTHH:mm:ss) keeps the first field fixed-width and
            // free of commas, since commas separate the fields.
            string _purchaseDataValue = _purchaseTransactionDateTime.ToString("s");

            // The test is on the global current user, not on the user argument. When no one is
            // signed in, "???" stands in the id field.
            if (Global.CurrentUser != null)
            {
                _purchaseDataValue += "," + user.Id;
            }
            else
            {
                _purchaseDataValue += ",???";
            }

            // The record is comma-separated in this order: transaction time, user id, purchase id,
            // acknowledged flag ("True" or "False"), then the purchase state's enum name.
            _purchaseDataValue += "," + purchase.Id +
                "," + isAcknowledged.ToString() +
                "," + Enum.GetName(typeof(Plugin.InAppBilling.PurchaseState), purchase.State);

            // The stored record also ends with the purchase token. The returned string stops
            // before the token.
            user.UserSubscriptionData = _purchaseDataValue + "," + purchase.PurchaseToken;
            user.UserSubscriptionStartDateTime = _purchaseTransactionDateTime;
            user.UserSubscriptionProductId = product.ProductId;
            user.UserSubscriptionProductDescription = InAppBilling.GetProductDescription(product);
            user.UserSubscriptionLicenseCount = InAppBilling.GetProductLicenseCount(product);
            user.UserSubscriptionType = (int)UserSubscriptionType.Paid;

            // Expiry equals transaction time plus one period. For example, a three-month product
            // bought at some local time expires three calendar months later at the same clock
            // time.
            switch (InAppBilling.GetPeriod(product))
            {
                case SubscriptionPeriod.OneMonth:
                    user.UserSubscriptionExpires = _purchaseTransactionDateTime.AddMonths(1); ;
                    break;
                case SubscriptionPeriod.ThreeMonths:
                    user.UserSubscriptionExpires = _purchaseTransactionDateTime.AddMonths(3); ;
                    break;
                case SubscriptionPeriod.SixMonths:
                    user.UserSubscriptionExpires = _purchaseTransactionDateTime.AddMonths(6); ;
                    break;
                case SubscriptionPeriod.TwelveMonths:
                    user.UserSubscriptionExpires = _purchaseTransactionDateTime.AddYears(1); ;
                    break;
                default:
                    user.UserSubscriptionExpires = _purchaseTransactionDateTime.AddMonths(1); ;
                    break;
            }

            return _purchaseDataValue;
        }

    }
}

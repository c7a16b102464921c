/*
 * Builds Google Ads gtag conversion snippets for the cart, the checkout steps and order
 * completion. The cart override and every checkout-page override delegate to
 * CreateViewItemListAsync, which reports the current cart total in the working currency to the
 * target held in the tracking code's MerchantId. Order completion reports the order total,
 * optionally without tax and shipping fees, converted with the order's currency rate and tagged
 * with a transaction key, then marks the order with a generic attribute. Empty carts, wishlists
 * and missing orders yield an empty string.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core.Domain.Orders;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// Represents a helper for "Google Ads Conversion Tracking"
    /// </summary>
    public class GoogleAdsConversionTrackingHelper : PixelAbstractHelper, IGoogleAdsConversionTrackingHelper, IPixelHelper
    {
        /// <summary>
        /// Shared by six checkout-page overrides and the cart page. An empty shopping cart gives an
        /// empty string; otherwise the method emits one 'conversion' event with send_to set to
        /// MerchantId, reporting only the total and no item details.
        /// </summary>
        private async Task<string> CreateViewItemListAsync(TrackingCodeCache trackingCode)
        {
            var cart = await GetShoppingCartAsync(ShoppingCartType.ShoppingCart);
            if (cart.Any() == false)
                return "";

            var script = new StringBuilder();
            script.AppendLine("gtag('event', 'conversion', {");
            script.AppendLine("'send_to': '{0}',".FormatWith(trackingCode.MerchantId));

            // ExcludeTax decides whether tax is in the total, which is printed with invariant
            // culture, e.g. 1234.5 as 1234.50.
            var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);
            script.AppendLine("'value': {0},".FormatWith(shoppingCartTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            var cr = await _workContext.GetWorkingCurrencyAsync();
            // currency is the last property, so it has no trailing comma.
            script.AppendLine("'currency': '{0}'".FormatWith(cr.CurrencyCode));
            script.AppendLine("});");

            return script.ToString();
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout Shipping Address page
        /// </summary>
        public override async Task<string> GetCheckoutShippingAddressPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout Shipping Method page
        /// </summary>
        public override async Task<string> GetCheckoutShippingMethodPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout Payment Method page
        /// </summary>
        public override async Task<string> GetCheckoutPaymentMethodPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout Payment Info page
        /// </summary>
        public override async Task<string> GetCheckoutPaymentInfoPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout Confirm page
        /// </summary>
        public override async Task<string> GetCheckoutConfirmPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout page
        /// </summary>
        public override async Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for shopping cart page
        /// </summary>
        public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
        {
            // Any cart type other than ShoppingCart, such as a wishlist, produces no script.
            if (shoppingCart != ShoppingCartType.ShoppingCart)
                return ""; //not support Wishlist

            return await CreateViewItemListAsync(trackingCode);
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout completed page
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            var order = await GetOrderByIdAsync(trackingCode, orderId);
            if (order == null)
                return "";

            // ExcludeTax drops OrderTax, and ExcludeShippingFee drops shipping plus the payment
            // fee in the matching tax mode. E.g. with only ExcludeShippingFee set, total 200,
            // shipping incl. 12 and fee incl. 3 gives 185.
            var orderTotal = order.OrderTotal;
            if (trackingCode.ExcludeTax)
            {
                orderTotal = orderTotal - order.OrderTax;
            }
            if (trackingCode.ExcludeShippingFee)
            {
                orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);
            }

            var script = new StringBuilder();
            script.AppendLine("gtag('event', 'conversion', {");
            script.AppendLine("'send_to': '{0}',".FormatWith(trackingCode.MerchantId));
            
            // Converted with the rate saved on the order, so it pairs with the order's
            // CustomerCurrencyCode below rather than the session currency.
            var orderTotalInCustomerCurrency = _currencyService.ConvertCurrency(orderTotal, order.CurrencyRate);
            
            script.AppendLine("'value': {0},".FormatWith(orderTotalInCustomerCurrency.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            script.AppendLine("'currency': '{0}',".FormatWith(order.CustomerCurrencyCode));
            // transaction_id comes from GetTransactionKey and is the last property, so it has no
            // trailing comma.
            script.AppendLine("'transaction_id': '{0}'".FormatWith(GetTransactionKey(trackingCode, order)));
            script.AppendLine("});");

            // The flag is written only after the script is built, keyed by tracking code id and
            // script position, so each call that reaches here saves it on the order.
            var attributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            await _genericAttributeService.SaveAttributeAsync(order, attributeName, true);

            return script.ToString();
        }
    }
}

/*
 * Builds the script or markup that a configured tracking code puts on the order-completed page for
 * one order. GetOrderCompletedPageAsync loads the order through the base helper and works out an
 * adjusted order total. It then branches on the tracking code's tag. The two Google Analytics tags
 * fill fixed command templates through the two private token helpers. Twenga and Skroutz write
 * their markup in place, and every other tag fills %Name% placeholders in the tracking code's own
 * script before running the shared tokenizer. Once the switch finishes, a generic attribute keyed
 * by tracking code id and script position is saved on the order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Globalization;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Orders;
using Nop.Services.Messages;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// Implementation of pixel helper for default
    /// </summary>
    public class DefaultPixelHelper : PixelAbstractHelper, IDefaultPixelHelper
    {
        #region Utilities

        /// <summary>
        /// Update Google Analytics order tokens
        /// </summary>
        /// <param name="trackingCode">Tracking code to use</param>  
        /// <param name="analyticsEcommerceDetailScript">Original scripts</param>
        /// <param name="order">Order</param>
        /// <param name="store">Store</param>
        /// <returns>Updated scripts</returns>
        private async Task<string> UpdateGoogleAnalyticsOrderTokensAsync(TrackingCodeCache trackingCode, string analyticsEcommerceDetailScript, Order order, Nop.Core.Domain.Stores.Store store)
        {
            // With no order, the template comes back untouched, so every placeholder in it stays
            // in the output.
            if (order == null)
                return analyticsEcommerceDetailScript;

            // The en-US culture fixes '.' as the decimal separator, so an amount of 12.5 prints as
            // "12.50" whatever the server culture is.
            var usCulture = new CultureInfo("en-US");
            // String.Replace is ordinal and replaces every occurrence, so a token missing from a
            // template costs nothing and a repeated token is filled everywhere.
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{ORDERID}", order.Id.ToString());
            // {SITE} is the store URL with both schemes and every slash removed, so a URL with a
            // scheme and a trailing slash becomes the bare host. With no store, {SITE} is left as
            // is.
            if (store != null)
                analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{SITE}", store.Url.Replace("https://", "").Replace("http://", "").Replace("/", ""));

            // Example: OrderTotal 120 and OrderTax 20 with ExcludeTax gives 100. Adding
            // ExcludeShippingFee, with shipping 8 and payment fee 2 (both excl. tax), gives 90.
            // With ExcludeShippingFee alone, the incl.-tax shipping and fee are subtracted from
            // 120 instead.
            var orderTotal = order.OrderTotal;
            if (trackingCode.ExcludeTax)
                orderTotal -= order.OrderTax;

            if (trackingCode.ExcludeShippingFee)
                orderTotal -= trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax;

            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{TOTAL}", orderTotal.ToString("0.00", usCulture));
            // {TAX} is always the order's full tax, whether or not ExcludeTax is set.
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{TAX}", order.OrderTax.ToString("0.00", usCulture));
            // {SHIP} follows ExcludeTax but not ExcludeShippingFee, so shipping is still reported
            // when it was removed from {TOTAL}.
            var shippingTotal = trackingCode.ExcludeTax ? order.OrderShippingExclTax : order.OrderShippingInclTax;
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{SHIP}", shippingTotal.ToString("0.00", usCulture));

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            // Every text value goes through FixIllegalJavaScriptChars because the templates place
            // it inside single-quoted JavaScript strings.
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{CITY}", billingAddress == null ? "" : FixIllegalJavaScriptChars(billingAddress.City));
            // These lookups run even for templates with no city, state or country tokens, such as
            // the Universal Analytics transaction line.
            var country = await _countryService.GetCountryByAddressAsync(billingAddress);
            var state = await _stateProvinceService.GetStateProvinceByAddressAsync(billingAddress);
            // The state and country names fall back to an empty string when either the billing
            // address or the lookup result is null.
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{STATEPROVINCE}", billingAddress == null || state == null ? "" : FixIllegalJavaScriptChars(state.Name));
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{COUNTRY}", billingAddress == null || country == null ? "" : FixIllegalJavaScriptChars(country.Name));

            return analyticsEcommerceDetailScript;
        }

        /// <summary>
        /// Update Google Analytics's tokens
        /// </summary>
        /// <param name="trackingCode">Tracking code to use</param>
        /// <param name="analyticsEcommerceDetailScript">Original scripts</param>
        /// <param name="item">Order item</param>
        /// <returns>Updated scripts</returns>
        private async Task<string> UpdateGoogleAnalyticsOrderItemTokensAsync(TrackingCodeCache trackingCode, string analyticsEcommerceDetailScript, OrderItem item)
        {
            // With no item, the template comes back unfilled.
            if (item == null)
                return analyticsEcommerceDetailScript;

            var usCulture = new CultureInfo("en-US");
            var category = "";
            // Only the first product-category mapping is used. The category stays "" when there is
            // none, and becomes null when the mapped category record is not found.
            var productCategory = (await _categoryService.GetProductCategoriesByProductIdAsync(item.ProductId)).FirstOrDefault();
            if (productCategory != null)
            {
                var c = await _categoryService.GetCategoryByIdAsync(productCategory.CategoryId);
                category = c?.Name;
            }


            // The item's OrderId fills {ORDERID}, so each item line refers to the same transaction
            // as the _addTrans or addTransaction line.
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{ORDERID}", item.OrderId.ToString());
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // The SKU is formatted from the product together with the item's attribute XML, not
            // from the bare product.
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{PRODUCTSKU}", FixIllegalJavaScriptChars(await _productService.FormatSkuAsync(product, item.AttributesXml)));
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{PRODUCTNAME}", FixIllegalJavaScriptChars(product.Name));
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{CATEGORYNAME}", FixIllegalJavaScriptChars(category));

            // The unit price follows ExcludeTax in the same way as {SHIP} in the order helper.
            var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{UNITPRICE}", unitPrice.ToString("0.00", usCulture));
            analyticsEcommerceDetailScript = analyticsEcommerceDetailScript.Replace("{QUANTITY}", item.Quantity.ToString());

            return analyticsEcommerceDetailScript;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get order completed page
        /// </summary>
        /// <param name="trackingCode">Tracking code to use</param>
        /// <param name="orderId">Order identifier</param>
        /// <returns>Script of thank you page</returns>
        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            // The order is looked up through the base helper with the tracking code. A null result
            // returns an empty string and saves no attribute.
            var order = await GetOrderByIdAsync(trackingCode, orderId);

            if (order == null)
                return string.Empty;

            // Each branch appends whole lines here, and the joined text is the method's result.
            var script = new StringBuilder();

            //store information
            var store = await _storeService.GetStoreByIdAsync(order.StoreId);

            //order totals
            var orderTotal = order.OrderTotal;
            // This adjusted total is only read by the default branch. The Google Analytics
            // branches get theirs from UpdateGoogleAnalyticsOrderTokensAsync, which repeats the
            // same two subtractions.
            if (trackingCode.ExcludeTax)
                orderTotal -= order.OrderTax;

            if (trackingCode.ExcludeShippingFee)
                orderTotal -= trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax;

            //add the code according a tracking code to use
            switch (trackingCode.TypeTag)
            {
                // Classic ga.js sequence: one _addTrans line, one _addItem line per order item,
                // then _trackTrans to send them.
                case TypeTag.GoogleAnalytics:
                    script.AppendLine(await UpdateGoogleAnalyticsOrderTokensAsync(trackingCode, "_gaq.push(['_addTrans', '{ORDERID}', '{SITE}', '{TOTAL}', '{TAX}', '{SHIP}', '{CITY}', '{STATEPROVINCE}', '{COUNTRY}']);", order, store));

                    //add order items
                    var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    foreach (var item in orderItems)
                    {
                        // A fresh template is passed for every item. The helper returns a new
                        // filled string and leaves its argument alone.
                        var itemScript = "_gaq.push(['_addItem', '{ORDERID}', '{PRODUCTSKU}', '{PRODUCTNAME}', '{CATEGORYNAME}', '{UNITPRICE}', '{QUANTITY}' ]);";
                        script.AppendLine(await UpdateGoogleAnalyticsOrderItemTokensAsync(trackingCode, itemScript, item));
                    }

                    //track transaction
                    script.AppendLine("_gaq.push(['_trackTrans']);");
                    break;

                // Universal Analytics needs the ecommerce plugin required before any ecommerce
                // command, then addTransaction, one addItem per item, and a final send.
                case TypeTag.GoogleUniversalAnalytics:
                    //enable ecommerce tracking
                    script.AppendLine("ga('require', 'ecommerce', 'ecommerce.js');");

                    //add transaction info
                    var analyticsEcommerceDetailScript = "ga('ecommerce:addTransaction', {'id': '{ORDERID}','affiliation': '{SITE}','revenue': '{TOTAL}','shipping': '{SHIP}','tax': '{TAX}'});";
                    script.AppendLine(await UpdateGoogleAnalyticsOrderTokensAsync(trackingCode, analyticsEcommerceDetailScript, order, store));

                    //add order items
                    orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    foreach (var item in orderItems)
                    {
                        // The variable held the transaction template and is reset to the item
                        // template on each pass. It was never overwritten with the filled
                        // transaction text.
                        analyticsEcommerceDetailScript = "ga('ecommerce:addItem', {'id': '{ORDERID}','name': '{PRODUCTNAME}','sku': '{PRODUCTSKU}','category': '{CATEGORYNAME}','price': '{UNITPRICE}','quantity': '{QUANTITY}'});";
                        script.AppendLine(await UpdateGoogleAnalyticsOrderItemTokensAsync(trackingCode, analyticsEcommerceDetailScript, item));
                    }

                    //send the tracking data
                    script.AppendLine("ga('ecommerce:send');");
                    break;

                // Twenga gets a hidden div tree with one child div per field. An order without
                // items produces nothing for this tag.
                case TypeTag.Twenga:
                    orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    if (orderItems.Any())
                    {
                        script.AppendLine("<div id=\"twcm_main\"style=\"display: none; \">");

                        // The merchant id is read from the tracking code entity loaded by id
                        // through the container, not from the cached trackingCode passed in.
                        var twengaTrackingCode = await EngineContext.Current.Resolve<ITrackingCodeService>().GetTrackingCodeByIdAsync(trackingCode.Id);
                        script.AppendLine(string.Format("<div class=\"twcm_key\">{0}</div>", twengaTrackingCode.MerchantId));
                        script.AppendLine("<div class=\"twcm_event\">transaction</div>");
                        script.AppendLine(string.Format("<div class=\"twcm_order_id\">{0}</div>", orderId));
                        script.AppendLine(string.Format("<div class=\"twcm_order_currency\">{0}</div>", order.CustomerCurrencyCode));

                        // The subtotal follows ExcludeTax and is converted with the order's own
                        // CurrencyRate, so it matches the customer currency code written just
                        // above.
                        var orderSubtotal = trackingCode.ExcludeTax ? order.OrderSubtotalExclTax : order.OrderSubtotalInclTax;
                        var customerCurrencyOrderSubtotal = _currencyService.ConvertCurrency(orderSubtotal, order.CurrencyRate);
                        // InvariantCulture keeps '.' as the decimal separator here, just as en-US
                        // does in the Google helpers.
                        script.AppendLine(string.Format("<div class=\"twcm_order_amount_et\">{0}</div>", customerCurrencyOrderSubtotal.ToString("0.00", CultureInfo.InvariantCulture)));

                        foreach (var item in orderItems)
                        {
                            var product = await _productService.GetProductByIdAsync(item.ProductId);

                            script.AppendLine("<div class=\"twcm_item\">");

                            // The tracking product id is resolved with the item's attribute XML.
                            // The same value fills both the item id and the reference id.
                            var productId = await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml);

                            script.AppendLine(string.Format("<div class=\"twcm_item_id\">{0}</div>", productId));
                            script.AppendLine(string.Format("<div class=\"twcm_ref_id\">{0}</div>", productId));
                            // The product name is HTML-encoded because it is written as element
                            // text, not into a script string.
                            script.AppendLine(string.Format("<div class=\"twcm_item_name\">{0}</div>", WebUtility.HtmlEncode(product.Name)));

                            var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;
                            // Unit prices are converted with the same rate as the subtotal, so
                            // every amount in the block uses one currency.
                            var customerCurrencyUnitPrice = _currencyService.ConvertCurrency(unitPrice, order.CurrencyRate);
                            script.AppendLine(string.Format("<div class=\"twcm_item_price_et\">{0}</div>", customerCurrencyUnitPrice.ToString("0.00", CultureInfo.InvariantCulture)));
                            script.AppendLine(string.Format("<div class=\"twcm_item_quantity\">{0}</div>", item.Quantity));

                            script.AppendLine("</div>");
                        }

                        script.AppendLine("</div>");
                    }
                    break;

                // Skroutz gets a script block with one addOrder call followed by one addItem call
                // per item. An order without items produces nothing.
                case TypeTag.Skroutz:
                    orderItems = await _orderService.GetOrderItemsAsync(order.Id);

                    if (orderItems.Any())
                    {
                        script.AppendLine("<script>");
                        script.AppendLine("skroutz_analytics('ecommerce', 'addOrder', JSON.stringify({");

                        script.AppendLine(string.Format("order_id: '{0}',", orderId));
                        // Revenue is the raw OrderTotal minus the incl.-tax payment fee and
                        // ignores both ExcludeTax and ExcludeShippingFee. For example, a total of
                        // 120 with a fee of 2 gives '118.00'.
                        script.AppendLine(string.Format("revenue: '{0}',", (order.OrderTotal - order.PaymentMethodAdditionalFeeInclTax).ToString("0.00", CultureInfo.InvariantCulture)));
                        // Shipping here does follow ExcludeTax, unlike revenue.
                        var shippingTotal = trackingCode.ExcludeTax ? order.OrderShippingExclTax : order.OrderShippingInclTax;
                        script.AppendLine(string.Format("shipping: '{0}',", shippingTotal.ToString("0.00", CultureInfo.InvariantCulture)));
                        // No trailing comma, because tax is the last property of the object
                        // literal.
                        script.AppendLine(string.Format("tax: '{0}'", order.OrderTax.ToString("0.00", CultureInfo.InvariantCulture)));

                        script.AppendLine("}));");

                        foreach (var item in orderItems)
                        {
                            var product = await _productService.GetProductByIdAsync(item.ProductId);

                            script.AppendLine("skroutz_analytics('ecommerce', 'addItem', JSON.stringify({");

                            var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;

                            script.AppendLine(string.Format("order_id: '{0}',", orderId));
                            // Unlike Twenga, the product id is resolved here without the item's
                            // attribute XML.
                            script.AppendLine(string.Format("product_id: '{0}',", await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId)));
                            // After FixIllegalJavaScriptChars, all double quotes, backslashes and
                            // single quotes are removed, because the name sits in a single-quoted
                            // literal passed to JSON.stringify.
                            script.AppendLine(string.Format("name: '{0}',", FixIllegalJavaScriptChars(product.Name).Replace("\"", "").Replace("\\", "").Replace("'", "")));
                            script.AppendLine(string.Format("price: '{0}',", unitPrice.ToString("0.00", CultureInfo.InvariantCulture)));
                            script.AppendLine(string.Format("quantity: '{0}'", item.Quantity));

                            script.AppendLine("}));");
                        }

                        script.AppendLine("</script>");
                    }
                    break;

                // Any other tag uses the tracking code's own TrackingScript and fills %Name%
                // placeholders in a fixed order, then runs the shared tokenizer on the result.
                default:
                    var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
                    // Without a billing address, the email and phone placeholders become empty
                    // strings.
                    var customerEmail = billingAddress != null ? billingAddress.Email : "";
                    var phoneNumber = billingAddress != null ? billingAddress.PhoneNumber : "";

                    // %ProductId% and %Quantity% describe only the first order item. They fall
                    // back to 0 when the order has no items.
                    var orderItemProductId = 0;
                    var orderItemQuantity = 0;
                    orderItems = await _orderService.GetOrderItemsAsync(order.Id);
                    var firstOrderItem = orderItems.FirstOrDefault();
                    if (firstOrderItem != null)
                    {
                        orderItemProductId = firstOrderItem.ProductId;
                        orderItemQuantity = firstOrderItem.Quantity;
                    }

                    var trackingScript = trackingCode.TrackingScript;
                    // The Contains checks mean the currency conversion and the profit report run
                    // only when the script asks for that value. Replace alone would be a no-op
                    // otherwise.
                    if (trackingScript.Contains("%OrderTotal%"))
                    {
                        // This is the adjusted total computed before the switch, so it reflects
                        // ExcludeTax and ExcludeShippingFee.
                        trackingScript = trackingScript.Replace("%OrderTotal%", orderTotal.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    if (trackingScript.Contains("%OrderTotalInCustomerCurrency%"))
                    {
                        var customCustomerCurrencyOrderTotal = _currencyService.ConvertCurrency(orderTotal, order.CurrencyRate);
                        trackingScript = trackingScript.Replace("%OrderTotalInCustomerCurrency%", customCustomerCurrencyOrderTotal.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    if (trackingScript.Contains("%NetProfit%"))
                    {
                        // The report service is resolved from the container only when %NetProfit%
                        // is present.
                        var orderReportService = EngineContext.Current.Resolve<IOrderReportService>();

                        var netProfit = await orderReportService.ProfitReportAsync(orderId: order.Id);
                        trackingScript = trackingScript.Replace("%NetProfit%", netProfit.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    if (trackingScript.Contains("%OrderTaxTotal%"))
                    {
                        trackingScript = trackingScript.Replace("%OrderTaxTotal%", order.OrderTax.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    if (trackingScript.Contains("%OrderShippingTotalInclTax%"))
                    {
                        // Both shipping placeholders print the order's raw shipping amounts,
                        // unaffected by the tracking code's settings.
                        trackingScript = trackingScript.Replace("%OrderShippingTotalInclTax%", order.OrderShippingInclTax.ToString("0.00", CultureInfo.InvariantCulture));
                    }
                    if (trackingScript.Contains("%OrderShippingTotalExclTax%"))
                    {
                        trackingScript = trackingScript.Replace("%OrderShippingTotalExclTax%", order.OrderShippingExclTax.ToString("0.00", CultureInfo.InvariantCulture));
                    }

                    // These placeholders are replaced unconditionally, since each is a plain
                    // lookup or a cheap call.
                    trackingScript = trackingScript.Replace("%OrderId%", orderId.ToString());
                    trackingScript = trackingScript.Replace("%OrderNumber%", FixIllegalJavaScriptChars(order.CustomOrderNumber));
                    trackingScript = trackingScript.Replace("%CustomerEmail%", FixIllegalJavaScriptChars(customerEmail));
                    trackingScript = trackingScript.Replace("%CustomerPhoneNumber%", FixIllegalJavaScriptChars(phoneNumber));
                    // With no items, product id 0 is passed to the base helper.
                    trackingScript = trackingScript.Replace("%ProductId%", await GetProductIdForTrackingCodeAsync(trackingCode, orderItemProductId));
                    if (trackingScript.Contains("%EstimatedDeliveryDate%"))
                    {
                        var estimatedDeliveryDate = "";
                        // A positive offset gives a date that many days after CreatedOnUtc,
                        // formatted yyyy-MM-dd. For example, an offset of 3 lands three days
                        // later. A zero or negative offset leaves the date empty.
                        if (_trackingCodeManagerSettings.EstimateDeliveryDateOffset > 0)
                            estimatedDeliveryDate = order.CreatedOnUtc.AddDays(_trackingCodeManagerSettings.EstimateDeliveryDateOffset).ToString("yyyy-MM-dd");
                        // Store pickup overrides the offset and uses the creation date itself.
                        if (order.PickupInStore)
                            estimatedDeliveryDate = order.CreatedOnUtc.ToString("yyyy-MM-dd");

                        trackingScript = trackingScript.Replace("%EstimatedDeliveryDate%", estimatedDeliveryDate);
                    }
                    if (trackingScript.Contains("%DeliveryCountryCode%"))
                    {
                        var countryCode = "";
                        // The billing address's country is tried first, then the shipping address.
                        // A null ShippingAddressId becomes id 0 through GetValueOrDefault.
                        var country = billingAddress == null ? null : await _countryService.GetCountryByAddressAsync(billingAddress);
                        if (country == null)
                        {
                            var address = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.GetValueOrDefault());
                            if (address != null)
                            {
                                country = await _countryService.GetCountryByAddressAsync(address);
                            }
                        }
                        // The code stays empty when neither address gives a country.
                        if (country != null)
                            countryCode = country.TwoLetterIsoCode;

                        trackingScript = trackingScript.Replace("%DeliveryCountryCode%", countryCode);
                    }
                    if (trackingScript.Contains("%ProductIds%"))
                    {
                        var productIds = new StringBuilder();
                        // Ids are joined with commas and blank ids are skipped. Whether a comma
                        // follows an id depends on its item's position in the full list. For
                        // example, items with ids 5, 7 and 9 give "5,7,9".
                        foreach (var item in orderItems)
                        {
                            var productId = await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml);
                            if (!string.IsNullOrWhiteSpace(productId))
                            {
                                var separator = ",";
                                if (orderItems.IndexOf(item) == orderItems.Count - 1)
                                    separator = "";

                                productIds.Append($"{productId}{separator}");
                            }
                        }
                        trackingScript = trackingScript.Replace("%ProductIds%", productIds.ToString());
                    }
                    // Quantity is the first item's quantity, or 0 for an order without items.
                    trackingScript = trackingScript.Replace("%Quantity%", orderItemQuantity.ToString());
                    trackingScript = trackingScript.Replace("%Currency%", order.CustomerCurrencyCode);

                    //event notification
                    var tokens = new List<Token>();
                    // The event lets handlers add their own tokens for this order to the list
                    // before it is applied.
                    await _eventPublisher.EntityTokensAddedAsync(order, tokens);

                    // Tokens are applied after all %Name% placeholders have been filled. The final
                    // true argument turns on the tokenizer's HTML encoding of token values.
                    trackingScript = _tokenizer.Replace(trackingScript, tokens, true);

                    script.AppendLine(trackingScript);
                    break;
            }

            //save an attribute about exported order
            var attributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            // The flag is saved for every tag once the switch finishes, including Twenga and
            // Skroutz orders with no items, where no markup was produced.
            await _genericAttributeService.SaveAttributeAsync(order, attributeName, true);

            return script.ToString();
        }

        #endregion
    }
}

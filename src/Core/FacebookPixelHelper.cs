/*
 * Builds Facebook pixel JavaScript snippets for the storefront: cart and wishlist, search,
 * product, category, manufacturer, vendor, checkout, payment info, registration and order
 * completion. Each snippet is a single fbq call. Each override returns an empty string when it has
 * nothing to report (null model, empty cart, no listed products, no order); otherwise it builds
 * the call line by line in a StringBuilder. Product keys come from the inherited GetProductIdKeys
 * or GetProductIdForTrackingCodeAsync, so the trackingCode settings decide their form, and
 * content_ids lists are capped at FACEBOOK_MAX_PRODUCTS. Amounts are printed with two decimals and
 * a period separator, and the order-completed script also saves a generic attribute on the order.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Web.Models.Catalog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// Represents a helper for "Facebook Conversion Tracking"
    /// </summary>
    public class FacebookPixelHelper : PixelAbstractHelper, IFacebookPixelHelper, IPixelHelper
    {
        /// <summary>
        /// Upper bound on ids placed in a content_ids list. It is applied with Take before keys are
        /// resolved, or after deduplication on the product page, so a cart with 15 lines sends only
        /// the first 10.
        /// </summary>
        private const int FACEBOOK_MAX_PRODUCTS = 10;

        /// <summary>
        /// Gets the JavaScript-enabled code for shopping cart page
        /// </summary>
        public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
        {
            var cart = await GetShoppingCartAsync(shoppingCart);
            // An empty cart yields no script at all rather than an event with an empty content_ids
            // list.
            if (cart.Any() == false)
                return ""; 

            // The value is the total of the whole cart, not only the capped lines, with tax left
            // out when ExcludeTax is set.
            var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);

            // Keys are resolved from each of the first ten lines' product id plus its attribute
            // XML, then wrapped in single quotes, e.g. keys 12 and 15 become '12','15'.
            var productIds = (await GetProductIdKeys(
                    trackingCode,
                    cart.Take(FACEBOOK_MAX_PRODUCTS).Select(c => new ProductKeyAttribute { ProductId = c.ProductId, AttributesXml = c.AttributesXml })
                        .ToList()))
                .Select(s => string.Format("'{0}'", s));
            var productIdsList = string.Join(",", productIds);

            var script = new StringBuilder();

            // ShoppingCart sends AddToCart and any other cart type sends AddToWishlist. The
            // doubled brace is the format escape that emits one literal opening brace.
            script.AppendLine("fbq('track', '{0}', {{".FormatWith((shoppingCart == ShoppingCartType.ShoppingCart ? "AddToCart" : "AddToWishlist")));
            script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            script.AppendLine("content_type: 'product',");
            // Invariant culture with "0.00" keeps a period as the decimal separator so the object
            // literal stays valid JavaScript, e.g. 1234.5 prints as 1234.50.
            script.AppendLine("value: {0},".FormatWith(shoppingCartTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            var cr = await _workContext.GetWorkingCurrencyAsync();
            // The last property has no trailing comma because the next line closes the object.
            script.AppendLine("currency: '{0}'".FormatWith(cr.CurrencyCode));
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for search page
        /// </summary>
        public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
        {
            if (model == null)
                return "";

            var script = new StringBuilder();

            // This line is not passed through FormatWith, so its brace is written single.
            script.AppendLine("fbq('track', 'Search', {");
            // search_string is added only for a non-blank query, passed through
            // FixIllegalJavaScriptChars because it lands inside single quotes.
            if (!string.IsNullOrWhiteSpace(model.q))
            {
                script.AppendLine("search_string: '{0}',".FormatWith(FixIllegalJavaScriptChars(model.q)));
            }
            if (model.CatalogProductsModel.Products.Any())
            {
                // Search results carry no attribute XML, so keys for the first ten listed products
                // are resolved from product ids alone.
                var productIds = (await GetProductIdKeys(
                        trackingCode, 
                        model.CatalogProductsModel.Products.Take(FACEBOOK_MAX_PRODUCTS).Select(c => new ProductKeyAttribute { ProductId = c.Id, AttributesXml = null }).ToList()))
                    .Select(s => string.Format("'{0}'", s));
                var productIdsList = string.Join(",", productIds);
                script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            }
            script.AppendLine("content_type: 'product',");
            script.AppendLine("});");
            

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for product view page
        /// </summary>
        public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
        {
            if (model == null)
                return "";

            var script = new StringBuilder();
            script.AppendLine("fbq('track', 'ViewContent', {");

            var productIds = new List<string>();
            var contenttype = "product";
            // A product with associated products contributes only the ids of those associated
            // products, not its own; otherwise the model's own product is the only source.
            if (model.AssociatedProducts.Any())
            {
                foreach (var m in model.AssociatedProducts)
                {
                    // productIds is passed in and read afterwards, so this call is relied on to
                    // add the resolved id to that list rather than return it.
                    await GetProductIdForTrackingCodeAsync(trackingCode, m, productIds);
                }
            }
            else
            {
                await GetProductIdForTrackingCodeAsync(trackingCode, model, productIds);
            }
            
            // Blank entries are dropped and duplicates collapsed before the cap, e.g.
            // ['7','','7','9'] becomes ['7','9'].
            productIds = productIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();

            var productIdsList = string.Join(",", productIds.Take(FACEBOOK_MAX_PRODUCTS).Select(s => "'" + s + "'").ToList());
            script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            script.AppendLine("content_type: '{0}',".FormatWith(contenttype));
            // value and currency appear only for a positive price; a zero price leaves both out.
            if (model.ProductPrice.PriceValue > 0)
            {
                // Append rather than AppendLine lets the value line end either with a comma and
                // the currency or with a bare line break when the model has no currency code.
                script.Append("value: {0}".FormatWith(model.ProductPrice.PriceValue.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
                if (!string.IsNullOrWhiteSpace(model.ProductPrice.CurrencyCode))
                {
                    script.AppendLine(",");
                    script.AppendLine("currency: '{0}'".FormatWith(model.ProductPrice.CurrencyCode));
                }
                else
                {
                    script.AppendLine("");
                }
            }
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for category view page
        /// </summary>
        public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
        {
            if (model == null)
                return "";

            // A listing with no products in the model sends nothing, even though the category
            // itself exists.
            if (model.CatalogProductsModel.Products.Any() == false)
                return "";

            var script = new StringBuilder();

            // trackCustom sends ViewCategory as a custom event name, carrying content_name and
            // optional content_category.
            script.AppendLine("fbq('trackCustom', 'ViewCategory', {");

            script.AppendLine("content_name: '{0}',".FormatWith(FixIllegalJavaScriptChars(model.Name)));
            // All breadcrumb entries except the last are joined, e.g. [Electronics, Phones,
            // Android] gives "Electronics > Phones". Requiring more than one entry keeps at least
            // one name, and a single-entry breadcrumb adds no content_category.
            if (model.DisplayCategoryBreadcrumb && model.CategoryBreadcrumb.Count > 1)
            {
                var categoriesList = string.Join(" > ", model.CategoryBreadcrumb.Take(model.CategoryBreadcrumb.Count - 1).Select(c => c.Name).ToList());
                script.AppendLine("content_category: '{0}',".FormatWith(FixIllegalJavaScriptChars(categoriesList)));
            }

            // Only the first ten products listed in the model are sent, keyed by product id with
            // no attributes.
            var productIds = (await GetProductIdKeys(
                        trackingCode,
                        model.CatalogProductsModel.Products.Take(FACEBOOK_MAX_PRODUCTS).Select(c => new ProductKeyAttribute { ProductId = c.Id, AttributesXml = null }).ToList()))
                    .Select(s => string.Format("'{0}'", s));
            var productIdsList = string.Join(",", productIds);

            script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            // content_type is the last property here, so it has no trailing comma.
            script.AppendLine("content_type: 'product'");
            
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for manufacturer view page
        /// </summary>
        public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
        {
            if (model == null)
                return "";

            if (model.CatalogProductsModel.Products.Any() == false)
                return "";

            var script = new StringBuilder();

            // Manufacturer pages reuse the custom ViewCategory event, with the manufacturer name
            // as content_name and no content_category.
            script.AppendLine("fbq('trackCustom', 'ViewCategory', {");
            
            script.AppendLine("content_name: '{0}',".FormatWith(FixIllegalJavaScriptChars(model.Name)));
            var productIds = (await GetProductIdKeys(
                        trackingCode,
                        model.CatalogProductsModel.Products.Take(FACEBOOK_MAX_PRODUCTS).Select(c => new ProductKeyAttribute { ProductId = c.Id, AttributesXml = null }).ToList()))
                    .Select(s => string.Format("'{0}'", s));
            var productIdsList = string.Join(",", productIds);

            script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            script.AppendLine("content_type: 'product'");

            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for vendor view page
        /// </summary>
        public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
        {
            if (model == null)
                return "";

            if (model.CatalogProductsModel.Products.Any() == false)
                return "";

            var script = new StringBuilder();

            // Vendor pages also reuse the custom ViewCategory event, with the vendor name as
            // content_name.
            script.AppendLine("fbq('trackCustom', 'ViewCategory', {");
            
            script.AppendLine("content_name: '{0}',".FormatWith(FixIllegalJavaScriptChars(model.Name)));
            var productIds = (await GetProductIdKeys(
                        trackingCode,
                        model.CatalogProductsModel.Products.Take(FACEBOOK_MAX_PRODUCTS).Select(c => new ProductKeyAttribute { ProductId = c.Id, AttributesXml = null }).ToList()))
                    .Select(s => string.Format("'{0}'", s));
            var productIdsList = string.Join(",", productIds);

            script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            script.AppendLine("content_type: 'product'");

            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for checkout completed page
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            // No script is produced when GetOrderByIdAsync returns null.
            var order = await GetOrderByIdAsync(trackingCode, orderId);
            if (order == null)
                return "";

            var script = new StringBuilder();

            // The value starts from OrderTotal. ExcludeTax drops OrderTax, and ExcludeShippingFee
            // drops shipping plus the payment method fee in the matching tax mode. E.g. total 110,
            // tax 10, shipping excl. 5, fee excl. 2 with both flags gives 110 - 10 - 7 = 93.
            var orderTotal = order.OrderTotal;
            if (trackingCode.ExcludeTax)
            {
                orderTotal = orderTotal - order.OrderTax;
            }
            if (trackingCode.ExcludeShippingFee)
            {
                orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);
            }

            // 重新計算貨幣轉換
            var orderTotalInCustomerCurrency = _currencyService.ConvertCurrency(orderTotal, order.CurrencyRate);

            // The total has been converted with the rate stored on the order, so it pairs with the
            // order's CustomerCurrencyCode used below.
            script.AppendLine("fbq('track', 'Purchase', {");
            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
            // content_name and content_category are added only for single-item orders; orders with
            // two or more items omit both.
            if (orderItems.Count == 1)
            {
                var orderItem = orderItems.FirstOrDefault();
                if (orderItem != null)
                {
                    var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                    if (product != null)
                    {
                        if (!string.IsNullOrWhiteSpace(product.Name))
                        {
                            script.AppendLine("content_name: '{0}',".FormatWith(FixIllegalJavaScriptChars(product.Name)));
                        }
                        var categories = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id);
                        // Of the product's category mappings, the one with the lowest DisplayOrder
                        // is used, and its formatted breadcrumb becomes content_category.
                        var category = categories.OrderBy(p => p.DisplayOrder).FirstOrDefault();
                        if (category != null)
                        {
                            var ca = await _categoryService.GetCategoryByIdAsync(category.CategoryId);
                            if (ca != null)
                            {
                                var categoriesList = await _categoryService.GetFormattedBreadCrumbAsync(ca);
                                if (!string.IsNullOrWhiteSpace(categoriesList))
                                {
                                    script.AppendLine("content_category: '{0}',".FormatWith(FixIllegalJavaScriptChars(categoriesList)));
                                }
                            }
                        }
                    }
                }
            }

            // firstElement places the comma before every item except the first, so the array has
            // no trailing comma; null items are skipped without affecting it.
            var firstElement = true;
            script.AppendLine("contents: [");
            foreach (var oItem in orderItems)
            {
                if (oItem != null)
                {
                    if (firstElement == false)
                    {
                        script.AppendLine(",");
                    }
                    else
                    {
                        firstElement = false;
                    }
                    script.AppendLine("{");
                    // Each contents entry resolves its id from the product id plus the line's
                    // attribute XML. This list is not capped at FACEBOOK_MAX_PRODUCTS.
                    script.AppendLine("'id': '{0}',".FormatWith(await GetProductIdForTrackingCodeAsync(trackingCode, oItem.ProductId, oItem.AttributesXml)));
                    script.AppendLine("'quantity': {0},".FormatWith(oItem.Quantity));
                    var usCulture = new System.Globalization.CultureInfo("en-US"); //must use "en-US"
                    // The unit price follows ExcludeTax and is converted with the order's rate,
                    // like the total, so item prices and value share one currency.
                    var unitPrice = trackingCode.ExcludeTax ? oItem.UnitPriceExclTax : oItem.UnitPriceInclTax;
                    var unitPriceInCustomerCurrency = _currencyService.ConvertCurrency(unitPrice, order.CurrencyRate);

                    script.AppendLine("'item_price': {0}".FormatWith(unitPriceInCustomerCurrency.ToString("0.00", usCulture)));
                    // Append leaves the closing brace without a line break so that the next item's
                    // comma or the final blank line follows it directly.
                    script.Append("}");
                }
            }
            script.AppendLine("");
            script.AppendLine("],");

            script.AppendLine("content_type: 'product',");
            script.AppendLine("value: {0},".FormatWith(orderTotalInCustomerCurrency.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            // The currency is taken from the order, not from the current working currency,
            // matching the converted amounts.
            script.AppendLine("currency: '{0}'".FormatWith(order.CustomerCurrencyCode));
            script.AppendLine("});");

            // After the script is built, a true flag is saved on the order under a name formed
            // from the tracking code id and script position, so every call that reaches here
            // writes to the generic attribute store.
            var attributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            await _genericAttributeService.SaveAttributeAsync(order, attributeName, true);

            return script.ToString();
        }

        /// <summary>
        /// Gets the JavaScript-enabled code for the regsiter completed page
        /// </summary>
        public override async Task<string> GetCompleteRegistrationPageScriptAsync(TrackingCodeCache trackingCode)
        {
            var cr = await _workContext.GetWorkingCurrencyAsync();
            // Produces e.g. fbq('track', 'CompleteRegistration', {currency: 'USD'}); the doubled
            // braces are format escapes, and no value is sent.
            var script = "fbq('track', '{0}', {{currency: '{1}'}});".FormatWith("CompleteRegistration",
                                                                               cr.CurrencyCode);
            return script;
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout page
        /// </summary>
        public override async Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
        {
            var cart = await GetShoppingCartAsync(ShoppingCartType.ShoppingCart);
            // An empty cart means no InitiateCheckout event.
            if (cart.Any() == false)
                return "";

            var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);
            var cr = await _workContext.GetWorkingCurrencyAsync();
            // One-line event with the cart total and working currency and no product ids, e.g. a
            // total of 49.9 in EUR gives {value: 49.90, currency: 'EUR'}.
            var script = "fbq('track', '{0}', {{value: {1}, currency: '{2}'}});".FormatWith("InitiateCheckout",
                                                                               shoppingCartTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                                                                               cr.CurrencyCode);
            return script;
        }
        /// <summary>
        /// Gets the JavaScript-enabled code for checkout page
        /// </summary>
        public override async Task<string> GetCheckoutPaymentInfoPageScriptAsync(TrackingCodeCache trackingCode)
        {
            var cart = await GetShoppingCartAsync(ShoppingCartType.ShoppingCart);
            if (cart.Any() == false)
                return "";

            var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);
            
            
            // Uses the same first-ten key selection as the cart event, but the AddPaymentInfo
            // object carries no content_type.
            var productIds = (await GetProductIdKeys(
                    trackingCode,
                    cart.Take(FACEBOOK_MAX_PRODUCTS).Select(c => new ProductKeyAttribute { ProductId = c.ProductId, AttributesXml = c.AttributesXml }).ToList()))
                .Select(s => string.Format("'{0}'", s));
            var productIdsList = string.Join(",", productIds);

            var script = new StringBuilder();

            script.AppendLine("fbq('track', 'AddPaymentInfo', {");
            script.AppendLine("content_ids: [{0}],".FormatWith(productIdsList));
            script.AppendLine("value: {0},".FormatWith(shoppingCartTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            var cr = await _workContext.GetWorkingCurrencyAsync();
            script.AppendLine("currency: '{0}'".FormatWith(cr.CurrencyCode));
            script.AppendLine("});");

            return script.ToString();
        }
    }
}

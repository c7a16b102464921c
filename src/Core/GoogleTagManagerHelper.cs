/*
 * Builds JavaScript snippets that push page data into a Google Tag Manager `dataLayer` array for
 * storefront pages: cart and wishlist, search, product, category, product tag, manufacturer,
 * vendor, order-completed, home, registration, checkout and other content pages. Each method fills
 * a StringBuilder with one or more `dataLayer.push({...})` calls and returns the text, or an empty
 * string when there is no model, cart item or order to report. Page URL, customer role, e-mail and
 * product ids come from helpers and services held by the `PixelAbstractHelper` base. The
 * order-completed script also stores a flag on the order after the script has been built.
 */
using System.Globalization;
using System.Linq;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using System.Text;
using MelveVo.Plugin.Misc.TrackingCodeManager.Extensions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// Google Tag Manager Helper
    /// </summary>
    public class GoogleTagManagerHelper : PixelAbstractHelper, IGoogleTagManagerHelper
    {
        #region Constants

        /// <summary>
        /// Caps how many products are listed in `ProductIDList` on search, category, tag,
        /// manufacturer and vendor pages. `Take` keeps only the first 10 products of the page
        /// model, so a page showing 24 products reports 10 ids.
        /// </summary>
        private const int GOOGLETAGMANAGER_MAX_PRODUCTS = 10;

        #endregion


        #region Custom Methods

        /// <summary>
        /// Get Shopping Cart Total
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="shoppingCart">Shopping Cart</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
        {
            // Gets the items of the requested cart type (shopping cart or wishlist) through the
            // base helper.
            var cart = await GetShoppingCartAsync(shoppingCart);

            // cart is empty
            if (!cart.Any())
            {
                // With an empty cart the method returns no script at all, so no `dataLayer.push`
                // is emitted for the page.
                return "";
            }

            // The total is worked out by the base overload, with the tracking code's ExcludeTax
            // flag passed through.
            var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);
            var script = new StringBuilder();
            // Declares a JavaScript array and pushes every cart line into it in a single
            // `push(...)` call with comma-separated object literals. The array is then referenced
            // by name in the dataLayer object below.
            script.AppendLine("var cart_product_list = [];");
            script.AppendLine("cart_product_list.push(");
            foreach (var cartItem in cart)
            {
                var lastItem = ",";
                // Finds the item's position so the last object literal gets no trailing comma.
                // With 3 items, items 0 and 1 end in "," and item 2 ends in "".
                if (cart.IndexOf(cartItem) == cart.Count - 1)
                {
                    lastItem = "";
                }

                // The id comes from the shared base helper, given the product id and the line's
                // attribute XML. Quantity is written unquoted, so it reaches JavaScript as a
                // number.
                script.AppendLine($"     {{ id: '{await GetProductIdForTrackingCodeAsync(trackingCode, cartItem.ProductId, cartItem.AttributesXml)}', quantity: {cartItem.Quantity} }}{lastItem}");
            }
            script.AppendLine(");");

            script.AppendLine("dataLayer.push({");
            // `ShoppingCartType.ShoppingCart` gives 'Cart'; any other cart type gives 'Wishlist'.
            script.AppendLine($"    'PageType':'{(shoppingCart == ShoppingCartType.ShoppingCart ? "Cart" : "Wishlist")}',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            // When the tracking code has HidePrivateData set, the e-mail key is left out of the
            // object entirely.
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            // Formats with "0.00" and the invariant culture so the decimal separator is always a
            // dot whatever the server culture, e.g. 1234.5 becomes '1234.50'. Here the value is
            // emitted as a quoted string.
            script.AppendLine($"    'value': '{shoppingCartTotal.ToString("0.00", CultureInfo.InvariantCulture)}',");
            // The currency code is that of the customer's working currency in the current context.
            script.AppendLine($"    'currency': '{(await _workContext.GetWorkingCurrencyAsync()).CurrencyCode}',");
            // This is the last key, so it has no trailing comma.
            script.AppendLine($"    'ProductIDList': cart_product_list");
            script.AppendLine("});");

            return script.ToString();
        }


        /// <summary>
        /// Get Search Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="model">Model</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
        {
            // Without a search model, nothing is emitted.
            if (model == null)
            {
                return "";
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'Search',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            // Uses Append rather than AppendLine, so this line is left open. Each optional key
            // after it first appends ",\n" and then its own text, which keeps the commas valid
            // whichever optional keys are present.
            script.Append($"    'UserType': '{await GetCustomerRoleAsync()}'");

            if (!trackingCode.HidePrivateData)
            {
                // Opens the e-mail key by closing the previous line with a comma, in keeping with
                // the open-line pattern above.
                script.AppendLine(",");
                script.Append($"    'email': '{await GetCustomerEmailAsync("guest")}'");
            }

            //search details
            if (!string.IsNullOrWhiteSpace(model.q))
            {
                // Only a non-blank query adds SearchString. The query text is passed through
                // FixIllegalJavaScriptChars before being placed inside quotes.
                script.AppendLine(",");
                script.Append($"SearchString: '{FixIllegalJavaScriptChars(model.q)}'");
            }

            //products
            if (model.CatalogProductsModel.Products.Any())
            {
                // Closes the previous key with a comma before the product list is appended.
                script.AppendLine(",");
                // Maps at most 10 page products to keys that have a null AttributesXml.
                // GetProductIdKeys then resolves the whole list in one call against the tracking
                // code's settings.
                var productsListAttribs = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(GOOGLETAGMANAGER_MAX_PRODUCTS).Select(c =>
                {
                    return new ProductKeyAttribute()
                    {
                        ProductId = c.Id,
                        AttributesXml = null,
                    };
                }).ToList());
                // Wraps each resolved key in single quotes and joins them with commas, e.g. keys
                // 12 and 40 become '12','40' inside the brackets.
                var products = string.Join(",", productsListAttribs.Select(c => $"'{c}'"));
                script.Append($"'ProductIDList': [{products}]");
            }

            // Ends the last open line without adding a comma, so the object literal can be closed
            // on the next line.
            script.AppendLine(""); //last parameter without comma
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Product View Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="model">Model</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
        {
            // A null product model produces no script.
            if (model == null)
            {
                return "";
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'ProductPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            // The product page has no selected attributes here, so null attribute XML is passed to
            // the id lookup.
            script.AppendLine($"    'ProductID': '{await GetProductIdForTrackingCodeAsync(trackingCode, model.Id, null)}',");
            // ProductName is left as an open line, so that the optional Manufacturer key can add
            // its leading comma.
            script.Append($"    'ProductName': '{model.Name.FixIllegalJavaScriptChars()}'");

            // Only the first manufacturer in the model's list is reported. A product with no
            // manufacturers gets no Manufacturer key.
            var productManufacturers = model.ProductManufacturers.FirstOrDefault();
            if (productManufacturers != null)
            {
                script.AppendLine(",");
                script.Append($"    'Manufacturer': '{productManufacturers.Name.FixIllegalJavaScriptChars()}'");
            }

            // Closes the open line left by ProductName or Manufacturer.
            script.AppendLine(""); //last parameter without comma
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Category View Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="model">Model</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
        {
            // A null category model produces no script.
            if (model == null)
            {
                return "";
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'CategoryPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            script.AppendLine($"    'CategoryID': '{model.Id}',");
            // The name line is left open so that the optional product list can prepend its comma.
            script.Append($"    'CategoryName': '{FixIllegalJavaScriptChars(model.Name)}'");

            // The product list is added only when the category page has products to show, capped
            // at the first 10.
            if (model.CatalogProductsModel.Products.Any())
            {
                script.AppendLine(",");
                // Builds keys exactly as on the search page: page products, null attribute XML,
                // and resolution through GetProductIdKeys.
                var productsListAttribs = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(GOOGLETAGMANAGER_MAX_PRODUCTS).Select(c =>
                {
                    return new ProductKeyAttribute()
                    {
                        ProductId = c.Id,
                        AttributesXml = null,
                    };
                }).ToList());
                // Quotes and comma-joins the resolved keys into a JavaScript array literal.
                var products = string.Join(",", productsListAttribs.Select(c => $"'{c}'"));
                script.Append($"'ProductIDList': [{products}]");
            }

            // Ends the open line left by CategoryName or ProductIDList.
            script.AppendLine(""); //last parameter without comma
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Products By Tag View Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="model">Model</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetProductsByTagViewPageAsync(TrackingCodeCache trackingCode, ProductsByTagModel model)
        {
            // A null tag model produces no script.
            if (model == null)
            {
                return "";
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'ProductTagPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            script.AppendLine($"    'ProductTagId': '{model.Id}',");
            // TagName is escaped and left on an open line for the optional product list.
            script.Append($"    'ProductTagName': '{FixIllegalJavaScriptChars(model.TagName)}'");

            if (model.CatalogProductsModel.Products.Any())
            {
                script.AppendLine(",");
                // Takes up to 10 tagged products and resolves their tracking ids with no attribute
                // XML.
                var productsListAttribs = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(GOOGLETAGMANAGER_MAX_PRODUCTS).Select(c =>
                {
                    return new ProductKeyAttribute()
                    {
                        ProductId = c.Id,
                        AttributesXml = null,
                    };
                }).ToList());
                // Quotes and comma-joins the resolved keys.
                var products = string.Join(",", productsListAttribs.Select(c => $"'{c}'"));
                script.Append($"'ProductIDList': [{products}]");
            }

            // Ends the open line without a trailing comma.
            script.AppendLine(""); //last parameter without comma
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Manufacturer View Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="model">Model</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
        {
            // A null manufacturer model produces no script.
            if (model == null)
            {
                return "";
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'ManufacturerPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            script.AppendLine($"    'ManufacturerID': '{model.Id}',");
            // The manufacturer name line stays open so that a following key can add its own comma.
            script.Append($"    'ManufacturerName': '{FixIllegalJavaScriptChars(model.Name)}'");

            if (model.CatalogProductsModel.Products.Any())
            {
                script.AppendLine(",");
                // Takes up to 10 of the manufacturer's listed products and resolves their tracking
                // ids.
                var productsListAttribs = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(GOOGLETAGMANAGER_MAX_PRODUCTS).Select(c =>
                {
                    return new ProductKeyAttribute()
                    {
                        ProductId = c.Id,
                        AttributesXml = null,
                    };
                }).ToList());
                // Quotes and comma-joins the resolved keys.
                var products = string.Join(",", productsListAttribs.Select(c => $"'{c}'"));
                script.Append($"'ProductIDList': [{products}]");
            }

            // Ends the open line without a trailing comma.
            script.AppendLine(""); //last parameter without comma
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Vendor View Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="model">Model</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
        {
            // A null vendor model produces no script.
            if (model == null)
            {
                return "";
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'VendorPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            script.AppendLine($"    'VendorID': '{model.Id}',");
            // The vendor name line stays open for the optional product list.
            script.Append($"    'VendorName': '{FixIllegalJavaScriptChars(model.Name)}'");

            if (model.CatalogProductsModel.Products.Any())
            {
                script.AppendLine(",");
                // Takes up to 10 of the vendor's listed products and resolves their tracking ids.
                var productsListAttribs = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(GOOGLETAGMANAGER_MAX_PRODUCTS).Select(c =>
                {
                    return new ProductKeyAttribute()
                    {
                        ProductId = c.Id,
                        AttributesXml = null,
                    };
                }).ToList());
                // Quotes and comma-joins the resolved keys.
                var products = string.Join(",", productsListAttribs.Select(c => $"'{c}'"));
                script.Append($"'ProductIDList': [{products}]");
            }

            // Ends the open line without a trailing comma.
            script.AppendLine(""); //last parameter without comma
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Order Completed Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="orderId">Order Id</param>
        /// <returns>Google Tag Manager script text</returns>
        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            // The order script is built only when the tracking code's script text contains the
            // %TEMPLATE_DYNAMIC_CODE% token. A null script is treated as empty, so it also returns
            // "".
            if (!(trackingCode.TrackingScript ?? "").Contains("%TEMPLATE_DYNAMIC_CODE%"))
            {
                return "";
            }
            // The order is loaded through the base helper, which is also given the tracking code.
            // A null result means nothing is emitted and the order is not flagged.
            var order = await GetOrderByIdAsync(trackingCode, orderId);

            if (order == null)
            {
                return "";
            }
            var script = new StringBuilder();

            // Derives the reported value from the order total. For example, with OrderTotal 120,
            // OrderTax 20, shipping excl. tax 8 and payment fee excl. tax 2, setting both flags
            // gives 120 - 20 - (8 + 2) = 90.
            var orderTotal = order.OrderTotal;
            if (trackingCode.ExcludeTax)
            {
                orderTotal -= order.OrderTax;
            }
            if (trackingCode.ExcludeShippingFee)
            {
                // Subtracts shipping and the payment method fee together. The excl.-tax or
                // incl.-tax pair is chosen to match the ExcludeTax flag, so tax is not taken off
                // twice.
                orderTotal -= trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax;
            }

            // Converts to the customer's currency with the rate stored on the order, not the
            // current rate. This matches the currency code `order.CustomerCurrencyCode` used
            // below.
            var orderTotalInCustomerCurrency = _currencyService.ConvertCurrency(orderTotal, order.CurrencyRate);

            script.AppendLine("var order_product_list = [];");
            script.AppendLine("order_product_list.push(");
            // The items are fetched once and reused by both the product-list loop and the
            // transactionProducts loop further down.
            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);

            foreach (var item in orderItems)
            {
                var lastItem = ",";
                if (orderItems.IndexOf(item) == orderItems.Count - 1)
                {
                    lastItem = "";
                }

                // The unit price follows the same tax choice as the order total.
                var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;

                var unitPriceInCustomerCurrency = _currencyService.ConvertCurrency(unitPrice, order.CurrencyRate);

                // Price and quantity are unquoted JavaScript numbers. The price uses invariant
                // "0.00" formatting so the decimal separator is always a dot.
                script.AppendLine(
                    $"     {{ id: '{await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml)}', price: {unitPriceInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)}, quantity: {item.Quantity} }}{lastItem}");
            }

            script.AppendLine(");");

            script.AppendLine("var order_discounts_applied_list = [];");
            script.AppendLine("order_discounts_applied_list.push(");

            // Reads the discount usage records stored for this order and turns each one into an
            // entry of a second JavaScript array.
            var discountUsageHistories = await _discountService.GetAllDiscountUsageHistoryAsync(orderId: order.Id);
            foreach (var discountUsageHistory in discountUsageHistories)
            {
                // A usage record whose discount can no longer be loaded is skipped and produces no
                // entry.
                var discount = await _discountService.GetDiscountByIdAsync(discountUsageHistory.DiscountId);
                if (discount != null)
                {
                    var lastItem = ",";
                    // The trailing comma is dropped for the last usage record in the list.
                    if (discountUsageHistories.IndexOf(discountUsageHistory) == discountUsageHistories.Count - 1)
                    {
                        lastItem = "";
                    }

                    // discount_type is 'percent' when UsePercentage is set and 'amount' otherwise.
                    // The coupon code is written only for discounts that require one; other
                    // discounts get an empty string.
                    script.AppendLine(
                        $"     {{ id: '{discount.Id}', discount_name: '{FixIllegalJavaScriptChars(discount.Name)}', discount_type: '{(discount.UsePercentage ? "percent" : "amount")}', discount_code: '{(discount.RequiresCouponCode ? FixIllegalJavaScriptChars(discount.CouponCode) : "")}'}}{lastItem}");
                }
            }

            script.AppendLine(");");

            // The first push carries the page-level summary and refers to the two arrays built
            // above by name.
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'OrderCompletedPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            script.AppendLine($"    'value': '{orderTotalInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)}',");
            script.AppendLine($"    'currency': '{order.CustomerCurrencyCode}',");
            // The same transaction key is written here and again as transactionId in the second
            // push.
            script.AppendLine($"    'orderid': '{GetTransactionKey(trackingCode, order)}',");
            script.AppendLine($"    'OrderDiscountsApplied': order_discounts_applied_list,");
            script.AppendLine($"    'ProductIDList': order_product_list");
            script.AppendLine("});");

             //GTM e-commerce measurement
            script.AppendLine("dataLayer.push({");

             //store settings
            script.AppendLine($"    'storename': '{FixIllegalJavaScriptChars((await _storeContext.GetCurrentStoreAsync()).Name)}',");

             //transaction
            script.AppendLine($"    'transactionId': '{GetTransactionKey(trackingCode, order)}',");
            // The affiliation comes from the current customer's AffiliateId, not from the order.
            // The key is omitted when that id is 0.
            if ((await _workContext.GetCurrentCustomerAsync()).AffiliateId != 0)
            {
                script.AppendLine($"    'transactionAffiliation': '{(await _workContext.GetCurrentCustomerAsync()).AffiliateId}',");
            }
            // From here on the amounts are unquoted numbers, unlike the quoted 'value' in the
            // first push.
            script.AppendLine($"    'transactionTotal': {orderTotalInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)},");

            // Tax is always the full converted OrderTax, whatever the ExcludeTax flag.
            var orderTaxInCustomerCurrency = _currencyService.ConvertCurrency(order.OrderTax, order.CurrencyRate);
            script.AppendLine($"    'transactionTax': {orderTaxInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)},");
            // Shipping picks the excl.-tax or incl.-tax amount by the ExcludeTax flag, then
            // converts it with the order's rate.
            var orderShippingInclTaxInCustomerCurrency = _currencyService.ConvertCurrency(trackingCode.ExcludeTax ? order.OrderShippingExclTax : order.OrderShippingInclTax, order.CurrencyRate);
            script.AppendLine($"    'transactionShipping': {orderShippingInclTaxInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)},");
            // The subtotal discount follows the same tax choice and conversion.
            var orderSubTotalDiscount = _currencyService.ConvertCurrency(trackingCode.ExcludeTax ? order.OrderSubTotalDiscountExclTax : order.OrderSubTotalDiscountInclTax, order.CurrencyRate);
            script.AppendLine($"    'transactionSubTotalDiscount': {orderSubTotalDiscount.ToString("0.00", CultureInfo.InvariantCulture)},");
            // The order-level discount is converted as stored, with no tax variant.
            var orderDiscountInCustomerCurrency = _currencyService.ConvertCurrency(order.OrderDiscount, order.CurrencyRate);
            script.AppendLine($"    'transactionDiscount': {orderDiscountInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)},");
            script.AppendLine("    'transactionProducts': [");
            // A second pass over the same order items, this time in the sku/name/category shape
            // inside transactionProducts.
            foreach (var item in orderItems)
            {
                // The comma placement works as in the earlier item loop: every entry except the
                // last ends with ",".
                var lastItem = ",";
                if (orderItems.IndexOf(item) == orderItems.Count - 1)
                {
                    lastItem = "";
                }

                var categoryname = "";
                // A product that cannot be loaded still gets an entry, with an empty name and an
                // empty category.
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                if (product != null)
                {
                    // Picks the product's category mapping with the lowest DisplayOrder. For
                    // example, mappings with display orders 5 and 1 give the one with 1.
                    var defaultProductCategory = (await _categoryService.GetProductCategoriesByProductIdAsync(product.Id)).OrderBy(p => p.DisplayOrder).FirstOrDefault();
                    if (defaultProductCategory != null)
                    {
                        // The category name is used only when the mapped category itself can still
                        // be loaded; otherwise it stays empty.
                        var category = await _categoryService.GetCategoryByIdAsync(defaultProductCategory.CategoryId);
                        if (category != null)
                        {
                            categoryname = category.Name;
                        }
                    }
                }

                var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;
                var unitPriceInCustomerCurrency = _currencyService.ConvertCurrency(unitPrice, order.CurrencyRate);

                // The sku uses the same id lookup as order_product_list. Name and category are
                // escaped, while price and quantity stay unquoted numbers.
                script.AppendLine($"     {{ 'sku': '{await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml)}', 'name': '{FixIllegalJavaScriptChars(product?.Name ?? "")}', 'category': '{FixIllegalJavaScriptChars(categoryname)}', 'price': {unitPriceInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)}, 'quantity': {item.Quantity} }}{lastItem}");
            }
            
            script.AppendLine("    ]");
            script.AppendLine("});");

            //update ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME
            var updateOrderCompletedScriptAttributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            // Stores true on the order only after the whole script has been built. Any earlier
            // return leaves the order without this attribute.
            await _genericAttributeService.SaveAttributeAsync(order, updateOrderCompletedScriptAttributeName, true);

            return script.ToString();
        }

        /// <summary>
        /// Get Home Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <returns></returns>
        public override async Task<string> GetHomePageScriptAsync(TrackingCodeCache trackingCode)
        {
            // Unlike the model-based pages, this method has no empty case: it always emits one
            // push.
            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'HomePage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            // Here e-mail comes before UserType, so UserType is the last key and carries no comma.
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            // Last key of the object, so no trailing comma.
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}'");
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Complete Registration Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <returns></returns>
        public override async Task<string> GetCompleteRegistrationPageScriptAsync(TrackingCodeCache trackingCode)
        {
            // Always emits a single push with page type, URL, optional e-mail and user type.
            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'CompleteRegistrationPage',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            // UserType is last, so it has no trailing comma.
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}'");
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Initiate Checkout Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <returns></returns>
        public override async Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
        {
            // Always emits a single push. No cart or order data is included here.
            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'InitiateCheckout',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            // UserType is last, so it has no trailing comma.
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}'");
            script.AppendLine("});");

            return script.ToString();
        }

        /// <summary>
        /// Get Another Pages View Page Script
        /// </summary>
        /// <param name="trackingCode">Tracking Code</param>
        /// <param name="pageType">Page Type</param>
        /// <returns></returns>
        public override async Task<string> GetAnotherPagesViewPageScriptAsync(TrackingCodeCache trackingCode, PageType pageType)
        {
            // Maps the page type to the PageType value written into the dataLayer. For example,
            // PageType.News gives 'NewsViewPage', and any value outside the four listed cases
            // gives 'ViewPage'.
            var moduleName = "ViewPage";
            switch (pageType)
            {
                case PageType.Articles:
                    moduleName = "ArticleViewPage";
                    break;
                case PageType.News:
                    moduleName = "NewsViewPage";
                    break;
                case PageType.Blogs:
                    moduleName = "BlogViewPage";
                    break;
                case PageType.Topics:
                    moduleName = "TopicViewPage";
                    break;
                default:
                    moduleName = "ViewPage";
                    break;
            }

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            script.AppendLine($"    'PageType':'{moduleName}',");
            script.AppendLine($"    'PageUrl':'{_webHelper.GetThisPageUrl(false).FixIllegalJavaScriptChars()}',");
            if (!trackingCode.HidePrivateData)
            {
                script.AppendLine($"    'email': '{await GetCustomerEmailAsync("guest")}',");
            }
            // UserType is last, so it has no trailing comma.
            script.AppendLine($"    'UserType': '{await GetCustomerRoleAsync()}'");
            script.AppendLine("});");

            return script.ToString();
        }

        #endregion
    }
}

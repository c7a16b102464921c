/*
 * Builds the HTML snippets that report storefront page views and orders to Linkwise through the
 * page-side `lw` function, one override per kind of page. Most methods look up each product with
 * the inherited product service, price it excluding tax for the current customer with the tax
 * service, and write one `addItem` call per product before an event call such as `listItems` or
 * `viewCart`. Every price is written with two decimals in the invariant culture. Methods return an
 * empty string when there is nothing to report. The order-completed method also writes a
 * `<noscript>` image fallback and saves a generic attribute on the order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core;

/// <summary>
/// Represents Linkwise helper
/// </summary>
public class LinkwiseHelper : PixelAbstractHelper, ILinkwiseHelper
{

    #region Methods

    /// <summary>
    /// Gets a shopping cart page script
    /// </summary>
    /// <param name="shoppingCart">A shopping cart</param>
    /// <returns>The asynchronous task whose result contains the shopping cart page script</returns>
    public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
    {
        // Cart items come from the inherited helper for the requested cart type. An empty cart
        // returns an empty string, so no script tags are written.
        var cartItems = await GetShoppingCartAsync(shoppingCart);

        if (!cartItems.Any())
            return "";


        var script = new StringBuilder();

        script.AppendLine("<script>");

        foreach (var cartItem in cartItems) {
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);

            // The price comes from the catalog `product.Price`, not from the cart item. The
            // `false` argument asks for a price without tax, and the second tuple value is
            // discarded. The current customer is fetched again for every item.
            var (scUnitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, product.Price, false, await _workContext.GetCurrentCustomerAsync());

            script.Append("lw(\"addItem\", {");
            // "0.00" with the invariant culture always gives a dot separator, for example 12.5
            // becomes "12.50", so the JavaScript object literal stays valid on servers with a
            // comma-decimal culture. Quantity is written as a bare number here.
            script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, cartItem.ProductId)}\", price:{scUnitPriceExclTax.ToString("0.00", CultureInfo.InvariantCulture)}, quantity:{cartItem.Quantity}");
            script.AppendLine("});");
        }

        // Written once, after all `addItem` lines for the cart.
        script.AppendLine("lw(\"viewCart\");");
        script.AppendLine("</script>");

        return script.ToString();
    }

    /// <summary>
    /// Gets a search page script
    /// </summary>
    /// <param name="model">Search model</param>
    /// <returns>The asynchronous task whose result contains the search page script</returns>
    public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
    {
        // A null model returns an empty string rather than failing on `CatalogProductsModel`.
        if (model == null)
            return "";

        var script = new StringBuilder();
        // With no listed products the builder stays empty, so an empty string is returned and no
        // `listItems` call is written.
        if (model.CatalogProductsModel.Products.Any()) {
            script.AppendLine("<script>");
            foreach (var productModel in model.CatalogProductsModel.Products) {
                var product = await _productService.GetProductByIdAsync(productModel.Id);
                // Products that cannot be loaded are skipped, so fewer items may be reported than
                // the page lists.
                if (product != null) {
                    // The price starts from the listed model price, not the catalog price. A null
                    // `PriceValue` becomes 0 through `GetValueOrDefault`, and then reports a price
                    // of "0.00".
                    var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, productModel.ProductPrice.PriceValue.GetValueOrDefault(), false, await _workContext.GetCurrentCustomerAsync());
                    script.Append("lw(\"addItem\", {");
                    script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, product.Id)}\", price:{unitPriceExclTax.ToString("0.00", CultureInfo.InvariantCulture)}");

                    script.AppendLine("});");
                }
            }

            script.AppendLine("lw(\"listItems\");");
            script.AppendLine("</script>");
        }
        return script.ToString();
    }

    /// <summary>
    /// Gets a product view page script
    /// </summary>
    /// <param name="model">Product model</param>
    /// <returns>The asynchronous task whose result contains the product view page script</returns>
    public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
    {
        if (model == null)
            return "";

        var product = await _productService.GetProductByIdAsync(model.Id);
        // The product page reports a single item, priced from the model's price value excluding
        // tax, followed by `viewItem`.
        var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, model.ProductPrice.PriceValue, false, await _workContext.GetCurrentCustomerAsync());

        var script = new StringBuilder();
        script.AppendLine("<script>");
        script.Append("lw(\"addItem\", {");
        script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, model.Id)}\", price:{unitPriceExclTax.ToString("0.00", CultureInfo.InvariantCulture)}");
        script.AppendLine("});");
        script.AppendLine("lw(\"viewItem\");");
        script.AppendLine("</script>");

        return script.ToString();
    }

    /// <summary>
    /// Gets a category page script
    /// </summary>
    /// <param name="model">Category model</param>
    /// <returns>The asynchronous task whose result contains the category page script</returns>
    public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
    {
        if (model == null)
            return "";

        var script = new StringBuilder();
        if (model.CatalogProductsModel.Products.Any()) {
            script.AppendLine("<script>");
            foreach (var productModel in model.CatalogProductsModel.Products) {
                var product = await _productService.GetProductByIdAsync(productModel.Id);
                if (product != null) {
                    var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, productModel.ProductPrice.PriceValue.GetValueOrDefault(), false, await _workContext.GetCurrentCustomerAsync());
                    script.Append("lw(\"addItem\", {");
                    // `productModel.Id` equals `product.Id` here, because the product was loaded
                    // by that id.
                    script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, productModel.Id)}\", price:{unitPriceExclTax.ToString("0.00", CultureInfo.InvariantCulture)}");
                    script.AppendLine("});");
                }
            }

            script.AppendLine("lw(\"listItems\");");
            script.AppendLine("</script>");
        }
        return script.ToString();
    }

    /// <summary>
    /// Gets a manufacturer page script
    /// </summary>
    /// <param name="model">Manufacturer model</param>
    /// <returns>The asynchronous task whose result contains the manufacturer page script</returns>
    public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
    {
        if (model == null)
            return "";
        var script = new StringBuilder();
        if (model.CatalogProductsModel.Products.Any()) {
            script.AppendLine("<script>");
            foreach (var productModel in model.CatalogProductsModel.Products) {
                var product = await _productService.GetProductByIdAsync(productModel.Id);
                if (product != null) {
                    // Same pricing and skipping rules as the search and category pages.
                    var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, productModel.ProductPrice.PriceValue.GetValueOrDefault(), false, await _workContext.GetCurrentCustomerAsync());
                    script.Append("lw(\"addItem\", {");
                    script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, product.Id)}\", price:{unitPriceExclTax.ToString("0.00", CultureInfo.InvariantCulture)}");
                    script.AppendLine("});");
                }
            }

            script.AppendLine("lw(\"listItems\");");
            script.AppendLine("</script>");
        }
        return script.ToString();
    }

    /// <summary>
    /// Gets a vendor page script
    /// </summary>
    /// <param name="model">Vendor model</param>
    /// <returns>The asynchronous task whose result contains the vendor page script</returns>
    public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
    {
        if (model == null)
            return "";

        var script = new StringBuilder();
        if (model.CatalogProductsModel.Products.Any()) {
            script.AppendLine("<script>");
            foreach (var productModel in model.CatalogProductsModel.Products) {
                var product = await _productService.GetProductByIdAsync(productModel.Id);
                if (product != null) {
                    // Same pricing and skipping rules as the search and category pages.
                    var (unitPriceExclTax, _) = await _taxService.GetProductPriceAsync(product, productModel.ProductPrice.PriceValue.GetValueOrDefault(), false, await _workContext.GetCurrentCustomerAsync());
                    script.Append("lw(\"addItem\", {");
                    script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, product.Id)}\", price:{unitPriceExclTax.ToString("0.00", CultureInfo.InvariantCulture)}");
                    script.AppendLine("});");
                }
            }

            script.AppendLine("lw(\"listItems\");");
            script.AppendLine("</script>");
        }
        return script.ToString();
    }

    /// <summary>
    /// Gets an order completed script
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>The asynchronous task whose result contains the order completed script</returns>
    public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
    {
        // If no order is found, an empty string is returned and the processed attribute at the end
        // is not saved.
        var order = await GetOrderByIdAsync(trackingCode, orderId);

        if (order == null)
            return "";

        var script = new StringBuilder();

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        // An order with no items gets an empty script, but it still has the processed attribute
        // saved below.
        if (orderItems.Any())
        {
            StringBuilder noscript = new StringBuilder();
            // The full tracking code record is loaded through the engine container because the
            // image URL needs its `MerchantId`.
            var trackingCodeData = await EngineContext.Current.Resolve<ITrackingCodeService>().GetTrackingCodeByIdAsync(trackingCode.Id);
            noscript.Append("<noscript>");
            // The `src` attribute is opened here and left open. Item parameters are appended in
            // the loop, and the closing quote and tag come after the coupon parameters.
            noscript.AppendLine("<img src=\"//go.linkwi.se/delivery/acl.php?program=" + trackingCodeData.MerchantId + "&amp;decimal=.&amp;");
            script.AppendLine("<script>");

            // Only the "EUR" currency code triggers a `setCurrency` call; for any other currency
            // none is written.
            if (order.CustomerCurrencyCode == "EUR")
            {
                script.AppendLine("lw(\"setCurrency\", \"978\");");
            }

            var i = 0;
            foreach (var item in orderItems)
            {
                // `ExcludeTax` on the tracking code chooses which stored unit price is reported.
                // It is then converted with the order's stored currency rate, for example 10.00 at
                // a rate of 1.2 gives 12.00.
                var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;
                var unitPriceInCustomerCurrency = _currencyService.ConvertCurrency(unitPrice, order.CurrencyRate);

                script.Append("lw(\"addItem\", {");
                // Unlike the cart page, quantity and payout are written as quoted strings, and
                // payout is always "1".
                script.Append($" id:\"{await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml)}\", price:{unitPriceInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)}, quantity: \"{item.Quantity}\",payout: \"1\"");
                script.AppendLine("});");

                // The counter is incremented before use, so the fallback parameters start at index
                // 1: itemid[1], itemid[2], and so on.
                i += 1;
                noscript.Append($"itemid[{i}]={await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml)}&amp;itemprice[{i}]={unitPriceInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture)}&amp;itemquantity[{i}]={item.Quantity}&amp;itempayout[{i}]=1&amp;");
            }

            var couponPrice = order.OrderDiscount;

            var taxRatesDictionary = _orderService.ParseTaxRates(order, order.TaxRates);
            if (taxRatesDictionary.Any())
            {
                // Only the first parsed tax rate is used to remove tax from the discount. For
                // example, a discount of 12.40 at rate 24 becomes 12.40 / 1.24 = 10.00. A zero
                // rate leaves the discount unchanged.
                var tax = taxRatesDictionary.FirstOrDefault().Key;

                if (tax != decimal.Zero)
                {
                    couponPrice = Math.Round(couponPrice / (1 + tax / 100), 2);
                }
            }

            // The net discount is converted with the same order rate as the item prices.
            var couponPriceInCustomerCurrency = _currencyService.ConvertCurrency(couponPrice, order.CurrencyRate);

            // `setCoupon` is skipped for a zero discount, but the noscript URL always carries
            // `coupon_price`, so a zero discount is sent there as "0.00".
            if (couponPriceInCustomerCurrency != 0.0M)
            {
                script.AppendLine("lw(\"setCoupon\", \"" + couponPriceInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture) + "\");");
            }

            script.AppendLine("lw(\"thankyou\", {");

            // The same transaction key is used in both the script and the noscript fallback, so
            // the two paths report the same order id.
            var transactionKey = GetTransactionKey(trackingCode, order);
            script.AppendLine("orderid: \"" + transactionKey + "\"");
            // Status is always written as "pending", in the script and in the image URL.
            script.AppendLine(",status: \"pending\"");
            script.AppendLine("});");

            script.AppendLine("</script>");

            noscript.AppendLine("coupon_price=" + couponPriceInCustomerCurrency.ToString("0.00", CultureInfo.InvariantCulture) + "&amp;status=pending&amp;orderid=" + transactionKey + "");
            // Closes the `src` value opened at the start of the image tag, then closes the tag
            // with zero width and height.
            noscript.Append("\" style=\"width:0px;height:0px;\"/>");
            noscript.Append("</noscript>");


            // The fallback is placed after the closing `</script>` tag, inside the same returned
            // string.
            script.AppendLine(noscript.ToString());
        }

        // The attribute name combines the tracking code id and its script position, so each
        // tracking code and position pair marks the order separately.
        string orderAlreadyProcessedAttributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
        await _genericAttributeService.SaveAttributeAsync(order, orderAlreadyProcessedAttributeName, true);

        return script.ToString();
    }

    /// <summary>
    /// Gets a home page script
    /// </summary>
    /// <returns>The asynchronous task whose result contains the home page script</returns>
    public override Task<string> GetHomePageScriptAsync(TrackingCodeCache tr)
    {
        // The home page script has no data, only the `viewhome` event.
        var script = new StringBuilder();

        script.AppendLine("<script>");
        script.AppendLine("lw(\"viewhome\");");
        script.AppendLine("</script>");

        return Task.FromResult(script.ToString());
    }

    /// <summary>
    /// Gets an initiate checkout page script
    /// </summary>
    /// <returns>The asynchronous task whose result contains the initiate checkout page script</returns>
    public override Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
    {
        // The checkout script has no data, only the `checkout` event.
        var script = new StringBuilder();

        script.AppendLine("<script>");
        script.AppendLine("lw(\"checkout\");");
        script.AppendLine("</script>");

        return Task.FromResult(script.ToString());
    }

    #endregion
}

/*
 * Produces Google Ads gtag event scripts for storefront pages. Category, manufacturer and vendor
 * pages share CreateViewItemListAsync with the 'ads_view_item_list' event, and search pages reuse
 * it with 'ads_view_search_results'. The cart, product and order-completed pages build their own
 * events. Every item object carries an id from the inherited GetProductIdForTrackingCodeAsync plus
 * a fixed 'google_business_vertical': 'retail'. Amounts are formatted with "0.00" in the invariant
 * culture, so a dot is always the decimal separator. The order-completed script also marks the
 * order as processed for this tracking code through a generic attribute.
 */
using System.Globalization;
using System.Text;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core;

public class GoogleAdsTagHelper : PixelAbstractHelper, IGoogleAdsTagHelper
{
    #region Utilities

    /// <summary>
    /// Emits one gtag event that lists the given products by tracking id only. An empty list yields
    /// an empty string rather than an event with no items.
    /// </summary>
    private async Task<string> CreateViewItemListAsync(TrackingCodeCache trackingCode, IList<ProductOverviewModel> products, string eventtag = "ads_view_item_list")
    {
        if (!products.Any())
            return "";

        var script = new StringBuilder();

        script.AppendLine($"gtag('event', '{eventtag}',{{");
        script.AppendLine("'items': [");

        var firstelement = true;

        foreach (var product in products)
        {
            // Items are separated by closing the previous object with '},' before opening the next
            // one, and the '}]' after the loop closes the last one. Two products give '{ id1 ...
            // },{ id2 ... }]'.
            if (!firstelement)
                script.AppendLine("},");

            script.AppendLine("{");
            script.AppendLine($"'id': '{await GetProductIdForTrackingCodeAsync(trackingCode, product.Id)}',");
            script.AppendLine("'google_business_vertical': 'retail'");

            firstelement = false;
        }

        script.AppendLine("}]");
        script.AppendLine("});");

        return script.ToString();
    }
    #endregion

    #region Methods

    /// <summary>
    /// Despite the name, this emits an 'ads_add_to_cart' event that lists every item of the
    /// requested cart type, with no totals. The item's AttributesXml is passed to the id lookup
    /// along with the product id. An empty cart returns an empty string.
    /// </summary>
    public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
    {
        var cart = await GetShoppingCartAsync(shoppingCart);

        if (!cart.Any())
            return "";

        var script = new StringBuilder();

        script.AppendLine("gtag('event', 'ads_add_to_cart',{");
        script.AppendLine("'items': [");

        var firstelement = true;

        foreach (var item in cart)
        {
            if (!firstelement)
                script.AppendLine("},");

            script.AppendLine("{");
            script.AppendLine($"'id': '{await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml)}',");
            script.AppendLine("'google_business_vertical': 'retail'");

            firstelement = false;
        }

        script.AppendLine("}]");
        script.AppendLine("});");

        return script.ToString();
    }

    public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
    {
        return await CreateViewItemListAsync(trackingCode, model.CatalogProductsModel.Products, "ads_view_search_results");
    }

    public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
    {
        var script = new StringBuilder();

        script.AppendLine("gtag('event', 'ads_view_item',{");
        // The product's PriceValue is sent as 'value', so 12.5 becomes 12.50. This line uses
        // Append, so 'items' follows on the same line, which JavaScript accepts.
        script.Append($"'value': {model.ProductPrice.PriceValue.ToString("0.00", CultureInfo.InvariantCulture)},");

        script.AppendLine("'items': [");
        script.AppendLine("{");
        script.AppendLine($"'id': '{await GetProductIdForTrackingCodeAsync(trackingCode, model.Id)}',");
        script.AppendLine("'google_business_vertical': 'retail'");
        script.AppendLine("}]");
        script.AppendLine("});");

        return script.ToString();
    }

    public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
    {
        return await CreateViewItemListAsync(trackingCode, model.CatalogProductsModel.Products);
    }

    public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
    {
        return await CreateViewItemListAsync(trackingCode, model.CatalogProductsModel.Products);
    }

    public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
    {
        return await CreateViewItemListAsync(trackingCode, model.CatalogProductsModel.Products);
    }

    public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
    {
        var order = await GetOrderByIdAsync(trackingCode, orderId);
        if (order == null)
            return "";

        // The reported total starts from OrderTotal and can drop tax, then shipping plus the
        // payment method fee, using the excluding-tax figures when tax is excluded. For example,
        // total 110, tax 10, shipping excl. 5 and fee excl. 2 with both options on give 110 - 10 -
        // 7 = 93.
        var orderTotal = order.OrderTotal;
        if (trackingCode.ExcludeTax)
            orderTotal -= order.OrderTax;
        if (trackingCode.ExcludeShippingFee)
            orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);

        var script = new StringBuilder();

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        // An order without items produces no event, but the order is still marked as processed
        // below.
        if (orderItems.Any())
        {
            script.AppendLine("gtag('event', 'ads_purchase', {");

            script.AppendLine($"'transaction_id': '{GetTransactionKey(trackingCode, order)}',");

            // Value, tax, shipping and prices are converted with the rate stored on the order,
            // matching the CustomerCurrencyCode sent as 'currency'.
            var value = _currencyService.ConvertCurrency(orderTotal, order.CurrencyRate);
            script.AppendLine($"'value': {value.ToString("0.00", CultureInfo.InvariantCulture)},");

            script.AppendLine($"'currency': '{order.CustomerCurrencyCode}',");

            var tax = _currencyService.ConvertCurrency(order.OrderTax, order.CurrencyRate);
            script.AppendLine($"'tax': {tax.ToString("0.00", CultureInfo.InvariantCulture)},");

            // Tax is taken from OrderTax in both modes, while shipping switches between the
            // excluding-tax and including-tax amounts according to ExcludeTax.
            var shipping = trackingCode.ExcludeTax ? order.OrderShippingExclTax : order.OrderShippingInclTax;
            var shippingCurrency = _currencyService.ConvertCurrency(shipping, order.CurrencyRate);
            script.AppendLine($"'shipping': {shippingCurrency.ToString("0.00", CultureInfo.InvariantCulture)},");

            script.AppendLine("'items': [");

            var firstelement = true;

            foreach (var orderitem in orderItems)
            {
                var product = await _productService.GetProductByIdAsync(orderitem.ProductId);

                if (!firstelement)
                    script.AppendLine("},");

                script.AppendLine("{");
                script.AppendLine($"'id': '{await GetProductIdForTrackingCodeAsync(trackingCode, orderitem.ProductId, orderitem.AttributesXml)}',");

                // If the product does not resolve, the item keeps only its id and vertical.
                // Otherwise name, quantity and unit price are added, with the price excluding or
                // including tax according to ExcludeTax.
                if (product != null)
                {
                    script.AppendLine($"'name': '{FixIllegalJavaScriptChars(product.Name)}',");
                    script.AppendLine($"'quantity': {orderitem.Quantity},");

                    var price = trackingCode.ExcludeTax ? orderitem.UnitPriceExclTax : orderitem.UnitPriceInclTax;
                    var priceCurrency = _currencyService.ConvertCurrency(price, order.CurrencyRate);
                    script.AppendLine($"'price': {priceCurrency.ToString("0.00", CultureInfo.InvariantCulture)},");

                    // Only the product's category mapping with the lowest DisplayOrder is used,
                    // and its formatted breadcrumb is sent as 'category' when it is not blank.
                    var productCategory = (await _categoryService.GetProductCategoriesByProductIdAsync(product.Id)).OrderBy(p => p.DisplayOrder).FirstOrDefault();
                    if (productCategory != null)
                    {
                        var category = await _categoryService.GetCategoryByIdAsync(productCategory.CategoryId);
                        if (category != null)
                        {
                            var path = await _categoryService.GetFormattedBreadCrumbAsync(category);
                            if (!string.IsNullOrWhiteSpace(path))
                                script.AppendLine($"category: '{FixIllegalJavaScriptChars(path)}',");
                        }
                    }
                }

                script.AppendLine("'google_business_vertical': 'retail'");

                firstelement = false;
            }

            script.AppendLine("}]");
            script.AppendLine("});");
        }

        // The attribute name is ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME filled with the tracking
        // code id and script position, so each code and position pair gets its own flag.
        var settingName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
        await _genericAttributeService.SaveAttributeAsync(order, settingName, true);

        return script.ToString();
    }
    #endregion

}

/*
 * Writes the older Google dynamic remarketing format, a global 'var google_tag_params' object
 * whose ecomm_pagetype names the kind of page. Cart and purchase pages list product keys from the
 * inherited GetProductIdKeys along with an ecomm_totalvalue. Product pages add the item's key, its
 * price and, when available, a category. Category, manufacturer and vendor pages all report
 * pagetype 'category' and are told apart by an isCategoryItem, isManufacturerItem or isVendorItem
 * flag. Home, search, registration and other pages emit fixed objects, and checkout reuses the
 * cart output. The purchase script also saves the per-code processed flag on the order.
 */
using System.Globalization;
using System.Text;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core;

public class GoogleDynamicRemarketingOldHelper : PixelAbstractHelper, IGoogleDynamicRemarketingOldHelper
{
    public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
    {
        var cart = await GetShoppingCartAsync(shoppingCart);
        if (!cart.Any())
            return "";

        // Cart keys are built from each item's product id and AttributesXml, then quoted and
        // comma-joined into a JavaScript array such as ['a','b']. The total comes from the
        // inherited cart-total overload, using the tracking code's ExcludeTax setting.
        var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);
        var productKeys = await GetProductIdKeys(trackingCode, cart.Select(c => new ProductKeyAttribute { ProductId = c.ProductId, AttributesXml = c.AttributesXml }).ToList());

        var productKeysJoined = string.Join(",", productKeys.Select(c => $"'{c}'"));

        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'cart',");
        script.AppendLine($"    ecomm_prodid: [{productKeysJoined}],");
        script.AppendLine($"    ecomm_totalvalue: {shoppingCartTotal.ToString("0.00", CultureInfo.InvariantCulture)}");
        script.AppendLine("};");

        return script.ToString();
    }

    /// <summary>
    /// Search results send only the page type, without product keys or a total.
    /// </summary>
    public override Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
    {
        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'searchresults'");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }

    public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
    {
        if (model == null)
            return "";

        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'product',");
        script.AppendLine($"    ecomm_prodid: '{await GetProductIdForTrackingCodeAsync(trackingCode, model.Id)}',");
        // The value line is written without a newline, so the branch below can add either ',' plus
        // an ecomm_category line or just a line end. Either way the last property has no trailing
        // comma.
        script.Append($"    ecomm_totalvalue: {model.ProductPrice.PriceValue.ToString("0.00", CultureInfo.InvariantCulture)}");

        if (model.Breadcrumb != null && model.Breadcrumb.CategoryBreadcrumb.Any())
        {
            script.AppendLine(",");
            // The category sent is the name of the last breadcrumb entry.
            var category = model.Breadcrumb.CategoryBreadcrumb.LastOrDefault();
            script.AppendLine($"    ecomm_category: '{FixIllegalJavaScriptChars(category.Name)}'");
        }
        else
        {
            script.AppendLine("");
        }

        script.AppendLine("};");

        return script.ToString();
    }

    public override Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
    {
        // A null model returns an empty script, here and in the manufacturer and vendor overrides.
        if (model == null)
            return Task.FromResult("");

        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'category',");
        script.AppendLine($"    ecomm_category: '{FixIllegalJavaScriptChars(model.Name)}',");
        script.AppendLine("    isCategoryItem: true");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }

    public override Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
    {
        if (model == null)
            return Task.FromResult("");

        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'category',");
        script.AppendLine($"    ecomm_category: '{FixIllegalJavaScriptChars(model.Name)}',");
        script.AppendLine("    isManufacturerItem: true");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }

    public override Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
    {
        if (model == null)
            return Task.FromResult("");

        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'category',");
        script.AppendLine($"    ecomm_category: '{FixIllegalJavaScriptChars(model.Name)}',");
        script.AppendLine("    isVendorItem: true");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }

    public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
    {
        var order = await GetOrderByIdAsync(trackingCode, orderId);
        if (order == null)
            return "";

        var script = new StringBuilder();

        // The total is OrderTotal, less OrderTax when ExcludeTax is set, less shipping plus
        // payment fee (excluding or including tax to match) when ExcludeShippingFee is set. For
        // example, total 50, tax 5, shipping excl. 4 and fee excl. 1 give 40. The amount is
        // written without ConvertCurrency.
        var orderTotal = order.OrderTotal;
        if (trackingCode.ExcludeTax)
            orderTotal -= order.OrderTax;
        if (trackingCode.ExcludeShippingFee)
            orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);

        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
        // With no items the script stays empty, but the processed flag below is still saved.
        if (orderItems.Any())
        {
            // Distinct relies on ProductKeyAttribute's own equality, so whether repeated product
            // and attribute pairs collapse depends on how that type compares.
            var productKeys = await GetProductIdKeys(trackingCode, orderItems.Select(c => new ProductKeyAttribute { ProductId = c.ProductId, AttributesXml = c.AttributesXml }).Distinct().ToList());
            var productKeysJoined = string.Join(",", productKeys.Select(c => $"'{c}'"));

            script.AppendLine("var google_tag_params = {");
            script.AppendLine("    ecomm_pagetype: 'purchase',");
            script.AppendLine($"    ecomm_prodid: [{productKeysJoined}],");
            script.AppendLine($"    ecomm_totalvalue: {orderTotal.ToString("0.00", CultureInfo.InvariantCulture)}");
            script.AppendLine("};");
        }

        var settingName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
        await _genericAttributeService.SaveAttributeAsync(order, settingName, true);

        return script.ToString();
    }

    public override Task<string> GetHomePageScriptAsync(TrackingCodeCache tr)
    {
        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'home'");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }

    /// <summary>
    /// Registration, like every page handled by GetAnotherPagesViewPageScriptAsync whatever its
    /// pageType, gets the fixed 'other' object.
    /// </summary>
    public override Task<string> GetCompleteRegistrationPageScriptAsync(TrackingCodeCache trackingCode)
    {
        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'other'");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }

    /// <summary>
    /// Checkout reuses the cart script, so it reports pagetype 'cart' with the current shopping
    /// cart's keys and total.
    /// </summary>
    public override async Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
    {
        return await GetShoppingCartTotalAsync(trackingCode, ShoppingCartType.ShoppingCart);
    }

    public override Task<string> GetAnotherPagesViewPageScriptAsync(TrackingCodeCache trackingCode, PageType pageType)
    {
        var script = new StringBuilder();

        script.AppendLine("var google_tag_params = {");
        script.AppendLine("    ecomm_pagetype: 'other'");
        script.AppendLine("};");

        return Task.FromResult(script.ToString());
    }
}

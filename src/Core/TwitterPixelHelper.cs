using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core;

/// <summary>
/// Represents the TWITTER Pixel Helper
/// </summary>
public class TwitterPixelHelper : PixelAbstractHelper, ITwitterPixelHelper
{
    #region Constant

    /// <summary>
    /// TWITTER specifies that max number of the product Ids handled
    /// </summary>
    private const int TWITTER_MAX_PRODUCTS = 10;

    #endregion

    /// <summary>
    /// Get Track AddToCart Event Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="shoppingCart">Represents a type of the shopping cart</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
    {
        var cart = await GetShoppingCartAsync(shoppingCart);
        if (!cart.Any())
            return "";

        var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);

        //get product Id Keys
        var productIds = await GetProductIdKeys(trackingCode, cart.Take(TWITTER_MAX_PRODUCTS).Select(c => new ProductKeyAttribute
        {
            ProductId = c.ProductId,
            AttributesXml = c.AttributesXml
        }).ToList());
        var contentids = string.Join(",", productIds.Select(c => $"'{c}'"));

        var script = new StringBuilder();
        script.AppendLine($"twq('track', '{(shoppingCart == ShoppingCartType.ShoppingCart ? "AddToCart" : "AddToWishlist")}', {{");
        script.AppendLine($"content_ids: [{contentids}],");
        script.AppendLine("content_type: 'product',");
        script.AppendLine($"value: {shoppingCartTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},");
        var cr = await _workContext.GetWorkingCurrencyAsync();
        script.AppendLine($"currency: '{cr.CurrencyCode}'");
        script.AppendLine("});");

        return script.ToString();
    }

    /// <summary>
    /// Gets search page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="model">Search page model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
    {
        if (model == null) return "";
        var script = new StringBuilder();
        script.AppendLine("twq('track', 'Search', {");
        if (!string.IsNullOrWhiteSpace(model.q))
        {
            script.AppendLine($"search_string: '{FixIllegalJavaScriptChars(model.q)}',");
        }

        //product Ids
        if (model.CatalogProductsModel.Products.Any())
        {
            //get product Id Keys
            var productIds = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(TWITTER_MAX_PRODUCTS).Select(c => new ProductKeyAttribute
            {
                ProductId = c.Id,
                AttributesXml = null
            }).ToList());
            var contentids = string.Join(",", productIds.Select(c => $"'{c}'"));
            script.AppendLine($"content_ids: [{contentids}],");
        }

        script.AppendLine("content_type: 'product',");
        script.AppendLine("});");

        return script.ToString();
    }

    /// <summary>
    /// Gets product view page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="model">Represents a product details model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
    {
        if (model == null) return "";

        var script = new StringBuilder();

        script.AppendLine("twq('track', 'ViewContent', {");
        //grouped products
        var productIds = new List<string>();
        string contenttype = "product";
        if (model.AssociatedProducts.Any())
        {
            foreach (var p in model.AssociatedProducts)
            {
                await GetProductIdForTrackingCodeAsync(trackingCode, p, productIds);
            }
        }
        else
        {
            await GetProductIdForTrackingCodeAsync(trackingCode, model, productIds);
        }

        //non-empty and distinct product Ids
        productIds = productIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var contentids = string.Join(",", productIds.Take(TWITTER_MAX_PRODUCTS)
            .Select(s => $"'{s}'")
            .ToList());
        script.AppendLine($"content_ids: [{contentids}],");
        script.AppendLine($"content_type: '{contenttype}',");

        if (model.ProductPrice.PriceValue > decimal.Zero)
        {
            script.Append($"value: {model.ProductPrice.PriceValue.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
            if (!string.IsNullOrWhiteSpace(model.ProductPrice.CurrencyCode))
            {
                script.AppendLine(",");
                script.AppendLine($"currency: '{model.ProductPrice.CurrencyCode}'");
            }
            else
                script.AppendLine("");
        }

        script.AppendLine("});");

        return script.ToString();
    }


    /// <summary>
    /// Gets category view page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="model">Represents a Category Model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
    {
        if (model == null) return "";
        if (!model.CatalogProductsModel.Products.Any()) return "";

        var script = new StringBuilder();

        script.AppendLine("twq('trackCustom', 'ViewCategory', {");
        script.AppendLine($"content_name: '{FixIllegalJavaScriptChars(model.Name)}',");
        //breadcrumb
        if (model.DisplayCategoryBreadcrumb && model.CategoryBreadcrumb.Count > 1)
        {
            var breadcrumb = string.Join(" > ", model.CategoryBreadcrumb.Take(model.CategoryBreadcrumb.Count - 1).Select(c => c.Name).ToList());
            script.AppendLine($"content_category: '{FixIllegalJavaScriptChars(breadcrumb)}',");
        }

        //product Ids
        var productIds = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(TWITTER_MAX_PRODUCTS).Select(c => new ProductKeyAttribute
        {
            ProductId = c.Id,
            AttributesXml = null
        }).ToList());

        var contentids = string.Join(",", productIds.Select(c => $"'{c}'"));
        script.AppendLine($"content_ids: [{contentids}],");

        script.AppendLine("content_type: 'product'");
        script.AppendLine("});");

        return script.ToString();
    }

    /// <summary>
    /// Gets manufacturer view page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="model">Represents a Manufacturer Model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
    {
        if (model == null) return "";
        if (!model.CatalogProductsModel.Products.Any()) return "";

        var script = new StringBuilder();

        script.AppendLine("twq('trackCustom', 'ViewCategory', {");
        script.AppendLine($"content_name: '{FixIllegalJavaScriptChars(model.Name)}',");

        //product Ids
        var productIds = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(TWITTER_MAX_PRODUCTS).Select(c => new ProductKeyAttribute
        {
            ProductId = c.Id,
            AttributesXml = null
        }).ToList());
        var contentids = string.Join(",", productIds.Select(c => $"'{c}'"));
        script.AppendLine($"content_ids: [{contentids}],");

        script.AppendLine("content_type: 'product'");
        script.AppendLine("});");

        return script.ToString();
    }

    /// <summary>
    /// Gets vendor view page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="model">Represents a Vendor Model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
    {
        if (model == null) return "";
        if (!model.CatalogProductsModel.Products.Any()) return "";

        var script = new StringBuilder();

        script.AppendLine("twq('trackCustom', 'ViewCategory', {");
        script.AppendLine($"content_name: '{FixIllegalJavaScriptChars(model.Name)}',");

        //product Ids
        var productIds = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(TWITTER_MAX_PRODUCTS).Select(c => new ProductKeyAttribute
        {
            ProductId = c.Id,
            AttributesXml = null
        }).ToList());
        var contentids = string.Join(",", productIds.Select(c => $"'{c}'"));
        script.AppendLine($"content_ids: [{contentids}],");

        script.AppendLine("content_type: 'product'");

        script.AppendLine("});");

        return script.ToString();
    }

    /// <summary>
    /// Gets order completed page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <param name="orderId">Order Identifier</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
    {
        var order = await GetOrderByIdAsync(trackingCode, orderId);
        if (order == null) return "";

        var script = new StringBuilder();

        var total = order.OrderTotal;
        if (trackingCode.ExcludeTax) total -= order.OrderTax;
        if (trackingCode.ExcludeShippingFee)
            total = total - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);

        var orderTotalInCustomerCurrency = _currencyService.ConvertCurrency(total, order.CurrencyRate);

        script.AppendLine("twq('track', 'Purchase', {");

        //get contents
        var orderItems = await _orderService.GetOrderItemsAsync(order.Id);

        if (orderItems.Count == 1)
        {
            var oneItem = orderItems.FirstOrDefault();
            var product = await _productService.GetProductByIdAsync(oneItem.ProductId);
            if (oneItem != null && product != null)
            {
                if (!string.IsNullOrWhiteSpace(product.Name))
                {
                    script.AppendLine($"content_name: '{FixIllegalJavaScriptChars(product.Name)}',");
                }

                var cat = (await _categoryService.GetProductCategoriesByProductIdAsync(product.Id)).OrderBy(p => p.DisplayOrder).FirstOrDefault();
                if (cat != null)
                {
                    var category = await _categoryService.GetCategoryByIdAsync(cat.CategoryId);
                    if (category != null)
                    {
                        var breadcrumb = await _categoryService.GetFormattedBreadCrumbAsync(category, null, ">>");
                        if (!string.IsNullOrWhiteSpace(breadcrumb))
                        {
                            script.AppendLine($"content_category: '{FixIllegalJavaScriptChars(breadcrumb)}',");
                        }
                    }
                }
            }
        }

        //one line in the script is for one Content
        bool firstElement = true;
        script.AppendLine("contents: [");
        foreach (var oneItem in orderItems)
        {
            if (oneItem != null)
            {
                if (!firstElement)
                {
                    script.AppendLine(",");
                }
                else
                {
                    firstElement = false;
                }

                script.AppendLine("{");
                script.AppendLine($"'id': '{await GetProductIdForTrackingCodeAsync(trackingCode, oneItem.ProductId, oneItem.AttributesXml)}',");
                script.AppendLine($"'quantity': {oneItem.Quantity},");
                var format = new System.Globalization.CultureInfo("en-US");
                var unitPrice = trackingCode.ExcludeTax ? oneItem.UnitPriceExclTax : oneItem.UnitPriceInclTax;
                var unitPriceInCustomerCurrency = _currencyService.ConvertCurrency(unitPrice, order.CurrencyRate);
                script.AppendLine($"'item_price': {unitPriceInCustomerCurrency.ToString("0.00", format)}");
                script.Append("}");
            }
        }

        script.AppendLine("");
        script.AppendLine("],");

        script.AppendLine("content_type: 'product',");
        script.AppendLine($"value: {orderTotalInCustomerCurrency.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)},");
        script.AppendLine($"currency: '{order.CustomerCurrencyCode}'");

        script.AppendLine("});");

        //order already processed for some tracking code provider
        var name = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
        await _genericAttributeService.SaveAttributeAsync(order, name, true);

        return script.ToString();
    }

    /// <summary>
    /// Gets completeRegistration page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetCompleteRegistrationPageScriptAsync(TrackingCodeCache trackingCode)
    {
        var eventName = "CompleteRegistration";
        var cr = await _workContext.GetWorkingCurrencyAsync();
        return $"twq('track', '{eventName}', {{currency: '{cr.CurrencyCode}'}});";
    }

    /// <summary>
    /// Gets InitiateCheckout page Server Side Pixel Script
    /// </summary>
    /// <param name="trackingCode">Represents the current tracking code</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
    {
        var cart = await GetShoppingCartAsync(ShoppingCartType.ShoppingCart);
        if (!cart.Any())
            return "";

        var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);

        var eventName = "InitiateCheckout";
        var cr = await _workContext.GetWorkingCurrencyAsync();
        return $"twq('track', '{eventName}', {{value: {shoppingCartTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}, currency: '{cr.CurrencyCode}'}});";
    }
}

/*
 * Builds gtag event snippets for dynamic remarketing from cart, catalog, product and order data.
 * Each public override gathers product keys and an optional money value, turns the keys into
 * tracking ids through the base helper, and passes both to CreateTrackingCode, which renders one
 * JavaScript event call. Listing and search pages pass zero, so their events carry no value. Cart,
 * product and order pages pass a total or a price. The order page also stores a flag on the order
 * for this tracking code.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    public class GoogleDynamicRemarketingHelper : PixelAbstractHelper, IGoogleDynamicRemarketingHelper, IPixelHelper
    {
        /// <summary>
        /// Renders gtag('event', eventType, {...}) with an items array that holds one
        /// retail-vertical entry per id, in input order.
        /// </summary>
        private string CreateTrackingCode(string eventType, decimal value, IList<string> productIds)
        {
            var script = new StringBuilder();
            script.AppendLine($"gtag('event', '{eventType}', {{");
            // Only positive values are written, so zero or a negative total drops the 'value' key.
            // The invariant "0.00" format always uses a dot separator, so 12.5 becomes 12.50.
            if (value > decimal.Zero)
                script.AppendLine(string.Format("'value': {0},", value.ToString("0.00", CultureInfo.InvariantCulture)));
            script.AppendLine("'items': [");
            var firstItem = true;
            foreach (var productId in productIds)
            {
                // A comma goes before every item except the first, so no trailing comma is left.
                // An empty list yields an empty items array.
                if (!firstItem)
                    script.AppendLine(",");
                else
                    firstItem = false;
                script.AppendLine("{");
                script.AppendLine(string.Format("'id': '{0}',", productId));
                script.AppendLine("'google_business_vertical': 'retail'");
                script.Append("}");
            }
            // Each item ends with "}" and no newline, so this ends the last item's line before the
            // closing bracket.
            script.AppendLine("");
            script.AppendLine("]");
            script.AppendLine("});");
            return script.ToString();
        }

        public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
        {
            var cart = await GetShoppingCartAsync(shoppingCart);
            // An empty cart produces no script at all, rather than an event with no items.
            if (!cart.Any())
                return "";

            var shoppingCartTotal = await GetShoppingCartTotalAsync(cart, trackingCode.ExcludeTax);
            // Cart lines pass their attribute XML so the id can reflect the chosen variant. The
            // catalog pages below pass null instead.
            var productIds = await GetProductIdKeys(trackingCode,
                cart.Select(item => new ProductKeyAttribute { ProductId = item.ProductId, AttributesXml = item.AttributesXml }).ToList(), 0);
            return CreateTrackingCode("add_to_cart", shoppingCartTotal, productIds);
        }

        public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
        {
            var productIds = await GetProductIdKeys(trackingCode,
                model.CatalogProductsModel.Products.Select(product => new ProductKeyAttribute { ProductId = product.Id, AttributesXml = null }).ToList(), 0);
            return CreateTrackingCode("view_search_results", decimal.Zero, productIds);
        }

        public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
        {
            var productIds = new List<string>
            {
                await GetProductIdForTrackingCodeAsync(trackingCode, model.Id, null)
            };
            // The displayed price becomes the event value, and a zero price leaves the value out.
            return CreateTrackingCode("view_item", model.ProductPrice.PriceValue, productIds);
        }

        public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
        {
            var productIds = await GetProductIdKeys(trackingCode,
                model.CatalogProductsModel.Products.Select(product => new ProductKeyAttribute { ProductId = product.Id, AttributesXml = null }).ToList(), 0);
            return CreateTrackingCode("view_item_list", decimal.Zero, productIds);
        }

        public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
        {
            var productIds = await GetProductIdKeys(trackingCode,
                model.CatalogProductsModel.Products.Select(product => new ProductKeyAttribute { ProductId = product.Id, AttributesXml = null }).ToList(), 0);
            return CreateTrackingCode("view_item_list", decimal.Zero, productIds);
        }

        public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
        {
            var productIds = await GetProductIdKeys(trackingCode,
                model.CatalogProductsModel.Products.Select(product => new ProductKeyAttribute { ProductId = product.Id, AttributesXml = null }).ToList(), 0);
            return CreateTrackingCode("view_item_list", decimal.Zero, productIds);
        }

        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            var order = await GetOrderByIdAsync(trackingCode, orderId);
            if (order == null)
                return "";

            var orderTotal = order.OrderTotal;
            // For example, a total of 110 with tax 10, excl-tax shipping 5 and excl-tax payment
            // fee 2, with both flags set, gives 110 - 10 - (5 + 2) = 93. The shipping deduction
            // uses the excl-tax or incl-tax amounts to match the tax setting.
            if (trackingCode.ExcludeTax)
                orderTotal -= order.OrderTax;
            if (trackingCode.ExcludeShippingFee)
                orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);

            // Saves a true flag on the order under a name keyed by this tracking code's id and
            // script position, before the script is built.
            var attributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            await _genericAttributeService.SaveAttributeAsync(order, attributeName, true, 0);

            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
            var productIds = await GetProductIdKeys(trackingCode,
                orderItems.Select(item => new ProductKeyAttribute { ProductId = item.ProductId, AttributesXml = item.AttributesXml }).Distinct().ToList(), 0);
            return CreateTrackingCode("purchase", orderTotal, productIds);
        }

        public override async Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
        {
            // Checkout reuses the cart script, so it emits an add_to_cart event over the current
            // shopping cart.
            return await GetShoppingCartTotalAsync(trackingCode, ShoppingCartType.ShoppingCart);
        }
    }
}

/*
 * Produces a Google Tag Manager dataLayer push that describes a completed order in the ecommerce
 * purchase shape. It loads the order and adjusts the revenue by the tracking code's tax and
 * shipping settings. It then writes one product entry per order item with its tracking id, name,
 * unit price, first category and quantity. Once the script is built, it saves a flag on the order
 * under a name tied to the tracking code's id and script position.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    public class GoogleTagManagerConversionTrackingHelper : PixelAbstractHelper, IGoogleTagManagerConversionTrackingHelper, IPixelHelper
    {
        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            var order = await GetOrderByIdAsync(trackingCode, orderId);
            if (order == null)
                return "";

            // For example, a total of 110 with tax 10, excl-tax shipping 5 and excl-tax fee 2,
            // with both flags set, gives 93. The tax and shipping fields below still report the
            // full OrderTax and the excl-tax shipping, whatever these flags say.
            var orderTotal = order.OrderTotal;
            if (trackingCode.ExcludeTax)
                orderTotal -= order.OrderTax;
            if (trackingCode.ExcludeShippingFee)
                orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);

            var script = new StringBuilder();
            script.AppendLine("dataLayer.push({");
            // The event name is taken from the tracking code's MerchantId setting.
            script.AppendLine(string.Format("'event': '{0}',", trackingCode.MerchantId));
            script.AppendLine("  'ecommerce': {");
            script.AppendLine("     'purchase': {");
            script.AppendLine("       'actionField': {");
            script.AppendLine(string.Format("'id': '{0}',", GetTransactionKey(trackingCode, order)));
            script.AppendLine(string.Format("'revenue': {0},", orderTotal.ToString("0.00", CultureInfo.InvariantCulture)));
            script.AppendLine(string.Format("'tax': {0},", order.OrderTax.ToString("0.00", CultureInfo.InvariantCulture)));
            script.AppendLine(string.Format("'shipping': {0}", order.OrderShippingExclTax.ToString("0.00", CultureInfo.InvariantCulture)));
            script.AppendLine("},");
            script.AppendLine("'products': [");

            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
            var firstItem = true;
            foreach (var orderItem in orderItems)
            {
                // A comma goes before each entry after the first. Each entry ends without a
                // newline, and the AppendLine("") after the loop supplies it.
                if (firstItem)
                    firstItem = false;
                else
                    script.AppendLine(",");

                script.AppendLine("{");
                // The tracking id is resolved with the item's attribute XML, so variants can map
                // to different ids.
                var productId = await GetProductIdForTrackingCodeAsync(trackingCode, orderItem.ProductId, orderItem.AttributesXml);
                script.AppendLine(string.Format("'id': '{0}',", productId));
                var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
                // Names pass through FixIllegalJavaScriptChars before they go inside the single
                // quotes.
                script.AppendLine(string.Format("'name': '{0}',", FixIllegalJavaScriptChars(product.Name)));
                // The unit price follows the tax setting. Price and quantity are written as quoted
                // strings.
                var price = trackingCode.ExcludeTax ? orderItem.UnitPriceExclTax : orderItem.UnitPriceInclTax;
                script.AppendLine(string.Format("'price': '{0}',", price.ToString("0.00", CultureInfo.InvariantCulture)));
                // Only the first product-category mapping is used. The category field is left out
                // when there is no mapping or the category name is blank.
                var productCategory = (await _categoryService.GetProductCategoriesByProductIdAsync(orderItem.ProductId, false)).FirstOrDefault();
                if (productCategory != null)
                {
                    var categoryName = (await _categoryService.GetCategoryByIdAsync(productCategory.CategoryId))?.Name;
                    if (!string.IsNullOrWhiteSpace(categoryName))
                        script.AppendLine(string.Format("'category': '{0}',", FixIllegalJavaScriptChars(categoryName)));
                }
                script.AppendLine(string.Format("'quantity': '{0}'", orderItem.Quantity));
                script.Append("}");
            }
            script.AppendLine("");
            script.AppendLine("]");
            script.AppendLine("}");
            script.AppendLine("}");
            script.AppendLine("});");

            // Unlike the remarketing helper, this flag is saved only after the whole script has
            // been built.
            var attributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            await _genericAttributeService.SaveAttributeAsync(order, attributeName, true, 0);
            return script.ToString();
        }
    }
}

using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.UI;
using Nop.Web.Models.Catalog;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// Represents a Criteo OneTag helper
    /// </summary>
    public class CriteoOneTagHelper : PixelAbstractHelper, ICriteoOneTagHelper
    {
        #region Constants
        private const int CRITEO_ONETAG_MAX_PRODUCTS = 3; //Criteo OneTag supports up to 3 products only

        #endregion

        #region Methods

        /// <summary>
        ///  Get ShoppingCart Total script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="shoppingCart">Sopping cart type</param>
        /// <returns>Shopping cart script</returns>
        public override async Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
        {
            var cart = await GetShoppingCartAsync(shoppingCart);
            if (!cart.Any())
                return "";

            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())           
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");            
            else            
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");
            
            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            script.AppendLine("{ event: \"viewBasket\", item: [");

            foreach (var cartItem in cart)
            {
                var lastItem = ",";
                if (cart.IndexOf(cartItem) == cart.Count - 1)
                    lastItem = "";

                var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
                var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(cartItem, true);
                (unitPrice, _) = await _taxService.GetProductPriceAsync(product, unitPrice, !trackingCode.ExcludeTax, await _workContext.GetCurrentCustomerAsync());

                script.AppendLine($"{{ id: \"{await GetProductIdForTrackingCodeAsync(trackingCode, cartItem.ProductId, cartItem.AttributesXml)}\",  price: {unitPrice.ToString("0.00", CultureInfo.InvariantCulture)},  quantity: {cartItem.Quantity} }}{lastItem}");
            }

            script.AppendLine("]}");

            return script.ToString();
        }

        /// <summary>
        /// Get Search Result Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="model">Search model</param>
        /// <returns>Search Result Page script</returns>
        public override async Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
        {
            if (model == null)
                return "";
            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
            else
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            if (model.CatalogProductsModel.Products.Any())
            {
                var productIdKeys = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(CRITEO_ONETAG_MAX_PRODUCTS).Select(c => new ProductKeyAttribute() { ProductId = c.Id, AttributesXml = null }).ToList());
                string productsId = String.Join(",", productIdKeys.Select(c => $"'{c}'").ToList());
                script.AppendLine($"{{ event: \"viewList\", item: [{productsId }]}}");
            }

            return script.ToString();
        }

        /// <summary>
        /// Get Product View Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="model">Product Details Model</param>
        /// <returns>Product View Page script</returns>
        public override async Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
        {
            if (model == null)
                return "";

            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
            else
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            script.AppendLine($"{{ event: \"viewItem\", item: \"{await base.GetProductIdForTrackingCodeAsync(trackingCode, model.Id)}\" }}");

            return script.ToString();
        }

        /// <summary>
        ///  Get Category View Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="model">Category model</param>
        /// <returns>Category View Page script</returns>
        public override async Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
        {
            if (model == null)
                return "";

            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
            else
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            if (model.CatalogProductsModel.Products.Any())
            {
                var productIdKeys = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(CRITEO_ONETAG_MAX_PRODUCTS).Select(c => new ProductKeyAttribute() { ProductId = c.Id, AttributesXml = null }).ToList());
                string productsId = String.Join(",", productIdKeys.Select(c => $"'{c}'").ToList());
                script.AppendLine($"{{ event: \"viewList\", item: [{productsId }]}}");
            }

            return script.ToString();
        }

        /// <summary>
        ///  Get Manufacturer View Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="model">Manufacturer model</param>
        /// <returns>Manufacturer View Page script</returns>
        public override async Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
        {
            if (model == null)
                return "";
            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
            else
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            if (model.CatalogProductsModel.Products.Any())
            {
                var productIdKeys = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(CRITEO_ONETAG_MAX_PRODUCTS).Select(c => new ProductKeyAttribute() { ProductId = c.Id, AttributesXml = null }).ToList());
                string productsId = String.Join(",", productIdKeys.Select(c => $"'{c}'").ToList());
                script.AppendLine($"{{ event: \"viewList\", item: [{productsId}]}}");
            }

            return script.ToString();
        }

        /// <summary>
        ///  Get Vendor View Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="model">Vendor model</param>
        /// <returns>Vendor View Page script</returns>
        public override async Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
        {
            if (model == null)
                return "";
            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
            else
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            if (model.CatalogProductsModel.Products.Any())
            {
                var productIdKeys = await GetProductIdKeys(trackingCode, model.CatalogProductsModel.Products.Take(CRITEO_ONETAG_MAX_PRODUCTS).Select(c => new ProductKeyAttribute() { ProductId = c.Id, AttributesXml = null }).ToList());
                string productsId = String.Join(",", productIdKeys.Select(c => $"'{c}'").ToList());
                script.AppendLine($"{{ event: \"viewList\", item: [{productsId}]}}");
            }

            return script.ToString();
        }

        /// <summary>
        ///  Get Order Completed Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <param name="orderId">Order ID</param>
        /// <returns>Order Completed Page script</returns>
        public override async Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            var order = await GetOrderByIdAsync(trackingCode, orderId);
            if (order == null)            
                return "";
            
            var script = new System.Text.StringBuilder();
            decimal orderTotal = order.OrderTotal;
            if (trackingCode.ExcludeTax)
                orderTotal = orderTotal - order.OrderTax;
            if (trackingCode.ExcludeShippingFee)
                orderTotal = orderTotal - (trackingCode.ExcludeTax ? order.OrderShippingExclTax + order.PaymentMethodAdditionalFeeExclTax : order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax);
            //returns the order products
            var orderItems = await _orderService.GetOrderItemsAsync(order.Id);
            
            if (orderItems.Any())
            {
                //Set site type
                if (_userAgentHelper.IsMobileDevice())
                    script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
                else
                    script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

                //Set email
                if (!trackingCode.HidePrivateData)
                    script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

                script.AppendLine($"{{ event: \"trackTransaction\", id: \"{orderId}\", item: [");
                
                foreach (var item in orderItems)
                {
                    var lastItem = ",";
                    if (orderItems.IndexOf(item) == orderItems.Count - 1)
                        lastItem = "";

                    var unitPrice = trackingCode.ExcludeTax ? item.UnitPriceExclTax : item.UnitPriceInclTax;
                    script.AppendLine($"{{ id: \"{await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml)}\",  price: {unitPrice.ToString("0.00", CultureInfo.InvariantCulture)},  quantity: {item.Quantity} }}{lastItem}");
                }

                script.AppendLine("]}");
            }

            //The tracking code has been placed - set generic attribute
            var orderProcessedAttributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            await _genericAttributeService.SaveAttributeAsync(order, orderProcessedAttributeName, true); //generate only one time

            return script.ToString();
        }

        /// <summary>
        /// Get Home Page script
        /// </summary>
        /// <param name="trackingCode">Tracking code</param>
        /// <returns>Home Page script</returns>
        public override async Task<string> GetHomePageScriptAsync(TrackingCodeCache trackingCode)
        {
            var script = new System.Text.StringBuilder();

            //Set site type
            if (_userAgentHelper.IsMobileDevice())
                script.AppendLine("{ event: \"setSiteType\", type: \"m\" },");
            else
                script.AppendLine("{ event: \"setSiteType\", type: \"d\" },");

            //Set email
            if (!trackingCode.HidePrivateData)
                script.AppendLine("{event: \"setEmail\", email: \"" + await GetCustomerEmailAsync() + "\" },");

            script.AppendLine("{ event: \"viewHome\"}");

            return script.ToString();
        }
        #endregion
    }
}

/*
 * Builds the tracking script text for one storefront page from a configured tracking code. For
 * each request, a caller first passes the HTTP context, controller and action names and URL helper
 * to Init. GetCurrentPageType then classifies the page from the widget zone, the controller/action
 * pair and the page URL, and PrepareTrackingScriptsAsync turns the stored script into final text.
 * For templates containing the dynamic-code placeholder, and for order-completed pages, it
 * resolves a pixel helper for the tag type and asks it for page-specific code. That code is built
 * from the view model the request left in HttpContext.Items and merged into the template. Last,
 * customer, page, product and currency tokens in the combined text are replaced.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Core;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Extensions;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Web.Models.Catalog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Services
{
    /// <summary>
    /// Keeps the per-request state in instance fields that Init sets, and GetCurrentPageType and
    /// PrepareTrackingScriptsAsync read those fields. Init must therefore run before them for each
    /// request, and one instance describes one request at a time.
    /// </summary>
    public class TrackingCodeHelper : ITrackingCodeHelper
    {
        private readonly IProductService _productService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// Copied once from the settings in the constructor, so later changes to the settings
        /// object do not reach this instance.
        /// </summary>
        private bool showDebugInfo;

        /// <summary>
        /// Created with the same debug flag that LogMessageAsync checks.
        /// </summary>
        private readonly FNSLogger _fnsLogger;

        /// <summary>
        /// Set only by Init. Its Items collection is where the page view model and the product
        /// impression list are read from.
        /// </summary>
        private HttpContext httpContext;
        /// <summary>
        /// Set only by Init and handed to each pixel helper's Init before any script is requested
        /// from it.
        /// </summary>
        private IUrlHelper urlHelper;


        /// <summary>
        /// Starts empty so that, before Init, no exact or substring controller check can match: an
        /// empty name neither equals nor contains "Catalog", "Checkout" and the rest.
        /// </summary>
        private string controllername = "";
        private string actionname = "";

        /// <summary>
        /// Takes the services used for product, customer and currency lookups and the settings that
        /// supply the debug flag. It also builds the logger from that flag.
        /// </summary>
        public TrackingCodeHelper(IProductService productService, ICustomerService customerService,
            IGenericAttributeService genericAttributeService, IWorkContext workContext, IWebHelper webHelper,
            TrackingCodeManagerSettings trackingCodeManagerSettings)
        {
            _productService = productService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _workContext = workContext;
            _webHelper = webHelper;
            this.showDebugInfo = trackingCodeManagerSettings.showDebugInfo;
            this._fnsLogger = new FNSLogger(this.showDebugInfo);
        }

        /// <summary>
        /// Forwards to the logger only while debug output is on, so callers can log without
        /// checking the flag themselves.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (this.showDebugInfo)
            {
                await _fnsLogger.LogMessageAsync(message);
            }
        }


        /// <summary>
        /// Returns null or empty text as is and sends anything else through the string extension of
        /// the same name. The extension is therefore never called on a null value.
        /// </summary>
        private string FixIllegalJavaScriptChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return text.FixIllegalJavaScriptChars();
        }



        /// <summary>
        /// Writes the product impression list stored in HttpContext.Items under the products key as
        /// a script block defining FaceBookCurrencyCode and a FaceBookProductImpressions array. It
        /// returns "" when the key is absent, its value is null or the list is empty. The stored
        /// item must be a List&lt;ProductImpression&gt; for the cast to succeed.
        /// </summary>
        private async Task<string> SaveProductListAsync(TrackingCodeCache tr)
        {
            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextProducts) && httpContext.Items[TrackingCodeDefaults.HttpContextProducts] != null)
            {
                List<ProductImpression> productImpressions = (List<ProductImpression>)httpContext.Items[TrackingCodeDefaults.HttpContextProducts];
                if (productImpressions.Any())
                {


                    StringBuilder tempScript = new StringBuilder();
                    tempScript.AppendLine("<script>");
                    // The currency code is the working currency of the current work context,
                    // written as a quoted script string.
                    tempScript.AppendLine(string.Format("FaceBookCurrencyCode = '{0}'", (await _workContext.GetWorkingCurrencyAsync()).CurrencyCode));
                    tempScript.AppendLine("FaceBookProductImpressions = [");

                    // firstInput puts a comma before every object except the first. Each object
                    // ends with "}" and no line break, so with two items the text runs "{...}",
                    // then ",", a new line and "{...}".
                    bool firstInput = true;
                    foreach (var pi in productImpressions)
                    {

                        if (!firstInput)
                        {
                            tempScript.AppendLine(",");
                        }
                        tempScript.AppendLine("{");
                        // The numeric id goes out unquoted. The product key beside it follows the
                        // tracking code's key setting and may load the product once per
                        // impression.
                        tempScript.AppendLine(string.Format("  'id': {0},", pi.Id));
                        tempScript.AppendLine(string.Format("  'productkey': '{0}',", (await GetProductIdForTrackingCodeAsync(tr, pi.Id))));

                        // The name passes through the JavaScript fix-up because it sits inside
                        // single quotes.
                        tempScript.AppendLine(string.Format("  'name': '{0}',", FixIllegalJavaScriptChars(pi.Name)));


                        // A missing price is written as '0.00' so every object carries a price
                        // property of the same shape.
                        if (pi.Price.HasValue)
                        {
                            // Invariant culture with two decimals gives a dot separator in any
                            // store culture; for example 12.5 becomes '12.50'.
                            tempScript.AppendLine(string.Format("  'price': '{0}',", pi.Price.Value.ToString("0.00", CultureInfo.InvariantCulture)));
                        }
                        else
                        {
                            tempScript.AppendLine("  'price': '0.00',");
                        }
                        // The absolute URL is the store location followed by the impression's own
                        // URL, and only the impression part goes through the fix-up.
                        tempScript.AppendLine(string.Format("  'url': '{0}{1}',", _webHelper.GetStoreLocation(), FixIllegalJavaScriptChars(pi.Url)));

                        // The image URL is the last property, so it has no trailing comma.
                        tempScript.AppendLine(string.Format("  'image_url': '{0}'", FixIllegalJavaScriptChars(pi.ImageUrl)));
                        tempScript.Append("}");
                        firstInput = false;
                    }
                    // Ends the line after the final "}" before the array is closed.
                    tempScript.AppendLine("");
                    tempScript.AppendLine("];");
                    tempScript.AppendLine("</script>");
                    return tempScript.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Resolves the identifier sent to the tracking service for a product according to the
        /// tracking code's ProductKey. The Id setting returns the number as text. Manufacturer part
        /// number, SKU and GTIN load the product and return the trimmed field.
        /// </summary>
        private async Task<string> GetProductIdForTrackingCodeAsync(TrackingCodeCache trackingCode, int productId)
        {
            // The Id case returns early without a product lookup, so it yields a value even when
            // the product cannot be loaded.
            if (trackingCode.ProductKey == ProductKey.Id)
            {
                return productId.ToString().Trim();
            }
            string productkey = "";
            var product = await _productService.GetProductByIdAsync(productId);
            // When the product cannot be found, every non-Id key setting gives "".
            if (product == null)
            {
                return productkey;
            }
            switch (trackingCode.ProductKey)
            {
                case ProductKey.Id:
                    productkey = productId.ToString();

                    break;
                case ProductKey.ManufacturerPartNumber:
                    // A null field becomes "", and surrounding whitespace is removed; the same
                    // holds for the SKU and GTIN cases.
                    productkey = (product.ManufacturerPartNumber ?? "").Trim();

                    break;
                case ProductKey.Sku:
                    productkey = (product.Sku ?? "").Trim();

                    break;
                case ProductKey.Gtin:
                    productkey = (product.Gtin ?? "").Trim();

                    break;

                // A key setting not listed here leaves productkey as "".
                default:
                    break;
            }
            return productkey;
        }

        /// <summary>
        /// Compares the current controller and action names, ignoring case. With fullcompare the
        /// controller name must equal nameController; without it, it only has to contain it. For
        /// example, a controller named OnePageCheckout with action Completed matches ("Checkout",
        /// "Completed", false) but not the full compare. The action name is always compared whole.
        /// </summary>
        private bool CheckControllerAndAction(string nameController, string nameAction, bool fullcompare = true)
        {
            if (fullcompare)
            {
                return controllername.Equals(nameController, StringComparison.InvariantCultureIgnoreCase) && actionname.Equals(nameAction, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                return controllername.Contains(nameController, StringComparison.InvariantCultureIgnoreCase) && actionname.Equals(nameAction, StringComparison.InvariantCultureIgnoreCase);
            }
        }



        /// <summary>
        /// Produces the merged script for one tracking code on one page type. It resolves the pixel
        /// helper for the tag type, collects that helper's page-specific output in tempScript and
        /// then combines it with the stored template. The template either receives the output at
        /// %TEMPLATE_DYNAMIC_CODE% or is replaced by it.
        /// </summary>
        private async Task<string> CreateTrackingScriptsAsync(TrackingCodeCache tr, PageType pageType)
        {
            StringBuilder tempScript = new StringBuilder();
            // Keeps the stored script as it was for the non-placeholder branch, which falls back
            // to it unchanged.
            string trackingScript = tr.TrackingScript;
            IPixelHelper pixelHelper = null;
            // The helper is resolved from the service container on every call, one helper
            // interface per tag type. Types not listed here fall through to the default helper.
            switch (tr.TypeTag)
            {
                case TypeTag.CriteoOneTag:
                    pixelHelper = EngineContext.Current.Resolve<ICriteoOneTagHelper>();
                    break;
                case TypeTag.FacebookPixel:
                    pixelHelper = EngineContext.Current.Resolve<IFacebookPixelHelper>();
                    break;
                case TypeTag.GoogleDynamicRemarketing:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleDynamicRemarketingHelper>();
                    break;
                case TypeTag.GoogleDynamicRemarketingOld:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleDynamicRemarketingOldHelper>();
                    break;
                case TypeTag.GoogleTagManager:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleTagManagerHelper>();
                    break;
                case TypeTag.Linkwise:
                    pixelHelper = EngineContext.Current.Resolve<ILinkwiseHelper>();
                    break;
                case TypeTag.TwitterPixel:
                    pixelHelper = EngineContext.Current.Resolve<ITwitterPixelHelper>();
                    break;
                case TypeTag.GoogleAdsTag:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleAdsTagHelper>();
                    break;
                case TypeTag.GoogleAdsConversionTracking:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleAdsConversionTrackingHelper>();
                    break;
                case TypeTag.GoogleAdsEnhancedConversion:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleAdsEnhancedConversionHelper>();
                    break;
                case TypeTag.GoogleTagManagerConversionTracking:
                    pixelHelper = EngineContext.Current.Resolve<IGoogleTagManagerConversionTrackingHelper>();
                    break;
                default:
                    pixelHelper = EngineContext.Current.Resolve<IDefaultPixelHelper>();
                    break;
            }
            // With no helper, the method returns "" rather than the stored script.
            if (pixelHelper == null)
            {
                return "";
            }
            // The helper receives the URL helper before any page method is called.
            pixelHelper.Init(urlHelper);

            // Each case appends one helper result. The view-model cases append only when the
            // controller/action matches and the Items entry has the expected model type; otherwise
            // tempScript stays empty. The other cases always append.
            switch (pageType)
            {
                case PageType.AddToCart:
                    tempScript.AppendLine(await pixelHelper.GetShoppingCartTotalAsync(tr, ShoppingCartType.ShoppingCart));

                    break;
                case PageType.AddToWishlist:
                    tempScript.AppendLine(await pixelHelper.GetShoppingCartTotalAsync(tr, ShoppingCartType.Wishlist));
                    break;
                case PageType.Search:
                    // A search page is recognised from any of three controller/action pairs, the
                    // same three GetCurrentPageType uses to return Search.
                    if (CheckControllerAndAction("Catalog", "Search", true) || CheckControllerAndAction("Catalog7Spikes", "AjaxFiltersSearch", true) || CheckControllerAndAction("SpeedFilters", "SearchPage", true))
                        if (httpContext != null)
                        {

                            // The HttpContextID entry holds the page's view model. The type test
                            // keeps a model left by another kind of page from reaching the wrong
                            // helper method.
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is SearchModel)
                                {
                                    SearchModel searchmodel = (SearchModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];
                                    tempScript.AppendLine(await pixelHelper.GetSearchPageScriptAsync(tr, searchmodel));
                                }
                            }
                        }
                    break;
                case PageType.Products:
                    // Unlike GetCurrentPageType, this case checks only the controller name, so any
                    // Product action whose model is a ProductDetailsModel qualifies.
                    if (controllername.Equals("Product", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (httpContext != null)
                        {
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is ProductDetailsModel)
                                {
                                    ProductDetailsModel productmodel = (ProductDetailsModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];
                                    tempScript.AppendLine(await pixelHelper.GetProductViewPageAsync(tr, productmodel));
                                }
                            }
                        }
                    }
                    break;
                case PageType.Categories:
                    if (controllername.Equals("Catalog", StringComparison.InvariantCultureIgnoreCase) && actionname.Equals("Category", StringComparison.InvariantCultureIgnoreCase))
                    {

                        if (httpContext != null)
                        {
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is CategoryModel)
                                {
                                    CategoryModel categorymodel = (CategoryModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];
                                    tempScript.AppendLine(await pixelHelper.GetCategoryViewPageAsync(tr, categorymodel));
                                }
                            }
                        }
                    }
                    break;
                case PageType.ProductTagPage:
                    if (controllername.Equals("Catalog", StringComparison.InvariantCultureIgnoreCase) && actionname.Equals("ProductsByTag", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (httpContext != null)
                        {
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is ProductsByTagModel)
                                {
                                    ProductsByTagModel productsbytagmodel = (ProductsByTagModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];
                                    tempScript.AppendLine(await pixelHelper.GetProductsByTagViewPageAsync(tr, productsbytagmodel));
                                }
                            }

                        }
                    }
                    break;
                case PageType.Manufactures:
                    if (controllername.Equals("Catalog", StringComparison.InvariantCultureIgnoreCase) && actionname.Equals("Manufacturer", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (httpContext != null)
                        {
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is ManufacturerModel)
                                {
                                    ManufacturerModel manufacturermodel = (ManufacturerModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];

                                    tempScript.AppendLine(await pixelHelper.GetManufacturerViewPageAsync(tr, manufacturermodel));
                                }

                            }

                        }
                    }
                    break;
                case PageType.Vendors:
                    if (controllername.Equals("Catalog", StringComparison.InvariantCultureIgnoreCase) && actionname.Equals("Vendor", StringComparison.InvariantCultureIgnoreCase))
                    {

                        if (httpContext != null)
                        {
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is VendorModel)
                                {
                                    VendorModel vendormodel = (VendorModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];

                                    tempScript.AppendLine(await pixelHelper.GetVendorViewPageAsync(tr, vendormodel));
                                }
                            }

                        }
                    }
                    break;
                case PageType.OrderCompleted:
                    // Zero means no order was found. The order id can come from a
                    // checkout-completed model (OrderId) or an order details model (Id), each
                    // guarded by its own controller/action check.
                    int orderid = 0;
                    // This uses the substring controller match, so any controller whose name
                    // contains "Checkout" with action Completed qualifies.
                    if (CheckControllerAndAction("Checkout", "Completed", false))
                    {
                        if (httpContext != null)
                        {

                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is Nop.Web.Models.Checkout.CheckoutCompletedModel)
                                {
                                    Nop.Web.Models.Checkout.CheckoutCompletedModel checkoutmodel = (Nop.Web.Models.Checkout.CheckoutCompletedModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];
                                    orderid = checkoutmodel.OrderId;
                                }
                            }
                        }
                    }
                    if (controllername.Equals("Order", StringComparison.InvariantCultureIgnoreCase) && actionname.Equals("Details", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (httpContext != null)
                        {
                            if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                            {
                                if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is Nop.Web.Models.Order.OrderDetailsModel)
                                {
                                    Nop.Web.Models.Order.OrderDetailsModel orderdetailmodel = (Nop.Web.Models.Order.OrderDetailsModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];
                                    orderid = orderdetailmodel.Id;
                                }
                            }

                        }
                    }
                    string orderPageScript = "";
                    // The helper is asked for order code only when a real order id was found.
                    if (orderid != 0)
                    {
                        orderPageScript = await pixelHelper.GetOrderCompletedPageAsync(tr, orderid);
                    }
                    // Three spaces stand in when there is no order output, making the buffer
                    // longer than two characters. Without a template placeholder the buffer is
                    // returned instead of the stored script; PrepareTrackingScriptsAsync then sees
                    // only whitespace and returns it untouched. The net effect is that the stored
                    // script does not appear on an order page without order output.
                    if (string.IsNullOrWhiteSpace(orderPageScript))
                    {
                        orderPageScript = "   ";
                    }
                    tempScript.AppendLine(orderPageScript);
                    break;
                case PageType.HomePage:
                    // The home page and the checkout steps below need no view model; the helper
                    // gets only the tracking code.
                    tempScript.AppendLine(await pixelHelper.GetHomePageScriptAsync(tr));

                    break;
                case PageType.CompleteRegistration:
                    tempScript.AppendLine(await pixelHelper.GetCompleteRegistrationPageScriptAsync(tr));
                    break;
                case PageType.InitiateCheckout:
                    tempScript.AppendLine(await pixelHelper.GetInitiateCheckoutPageScriptAsync(tr));
                    break;
                case PageType.CheckoutShippingAddress:
                    tempScript.AppendLine(await pixelHelper.GetCheckoutShippingAddressPageScriptAsync(tr));
                    break;
                case PageType.CheckoutShippingMethod:
                    tempScript.AppendLine(await pixelHelper.GetCheckoutShippingMethodPageScriptAsync(tr));
                    break;
                case PageType.CheckoutPaymentMethod:
                    tempScript.AppendLine(await pixelHelper.GetCheckoutPaymentMethodPageScriptAsync(tr));
                    break;
                case PageType.CheckoutPaymentInfo:
                    tempScript.AppendLine(await pixelHelper.GetCheckoutPaymentInfoPageScriptAsync(tr));
                    break;
                case PageType.CheckoutConfirm:
                    tempScript.AppendLine(await pixelHelper.GetCheckoutConfirmPageScriptAsync(tr));
                    break;
                default:
                    // Every page type without its own case, for example articles, blogs or
                    // AllPages, goes to the generic helper method together with the page type.
                    tempScript.AppendLine(await pixelHelper.GetAnotherPagesViewPageScriptAsync(tr, pageType));
                    break;
            }

            // A null stored script counts as having no placeholder.
            if ((tr.TrackingScript ?? "").Contains("%TEMPLATE_DYNAMIC_CODE%"))
            {
                // An empty buffer means a view-model case found nothing, and then the placeholder
                // is removed with nothing in its place.
                if (tempScript.Length > 0)
                {
                    // Replace puts the helper output at every occurrence of the placeholder.
                    string temp = tr.TrackingScript.Replace("%TEMPLATE_DYNAMIC_CODE%", tempScript.ToString());
                    string facebookPixelProduct = "";
                    if (tr.TypeTag == TypeTag.FacebookPixel)
                    {
                        // For Facebook pixel codes, the product impression script block is
                        // appended after the filled template, only in this branch and only when
                        // the helper produced output.
                        facebookPixelProduct = await SaveProductListAsync(tr);
                    }
                    return temp + facebookPixelProduct;
                }
                else
                {
                    return tr.TrackingScript.Replace("%TEMPLATE_DYNAMIC_CODE%", "");
                }
            }
            else
            {
                // AppendLine on an empty result adds only a line terminator of one or two
                // characters. A buffer of two characters or fewer therefore means the helper
                // produced nothing, and the stored script is returned unchanged. For example, a
                // helper returning "" leaves a newline-only buffer, so trackingScript comes back.
                if (tempScript.Length > 2)
                {
                    return tempScript.ToString();
                }
                else
                {
                    return trackingScript;
                }
            }




        }

        /// <summary>
        /// Classifies the current page. The first matching rule wins, so the order of checks
        /// decides overlaps. Widget zones starting with "op_" map straight to checkout steps. For
        /// example, "op_checkout_confirm_bottom" gives CheckoutConfirm whatever the controller is.
        /// Other "op_" zones fall through to the controller/action rules. The zone must not be
        /// null, because StartsWith is called on it.
        /// </summary>
        public virtual PageType GetCurrentPageType(string widgetZone)
        {
            if (widgetZone.StartsWith("op_"))
            {
                if (widgetZone.Equals("op_checkout_shipping_address_bottom", StringComparison.InvariantCultureIgnoreCase))
                {
                    return PageType.CheckoutShippingAddress;
                }
                if (widgetZone.Equals("op_checkout_shipping_method_bottom", StringComparison.InvariantCultureIgnoreCase))
                {
                    return PageType.CheckoutShippingMethod;
                }
                if (widgetZone.Equals("op_checkout_payment_method_bottom", StringComparison.InvariantCultureIgnoreCase))
                {
                    return PageType.CheckoutPaymentMethod;
                }
                if (widgetZone.Equals("op_checkout_payment_info_bottom", StringComparison.InvariantCultureIgnoreCase))
                {
                    return PageType.CheckoutPaymentInfo;
                }
                if (widgetZone.Equals("op_checkout_confirm_bottom", StringComparison.InvariantCultureIgnoreCase))
                {
                    return PageType.CheckoutConfirm;
                }
            }
            PageType pageType = PageType.AllPages;
            // Both URLs are built from the store location. A page URL beginning with the store
            // location followed by checkout/completed therefore counts as an order page even when
            // the controller names do not match.
            string ordercompletedurl = $"{_webHelper.GetStoreLocation()}checkout/completed";
            string onePageCheckoutUrl = $"{_webHelper.GetStoreLocation()}onepagecheckout";
            // Order completion is checked first. It accepts a substring controller match, an exact
            // Order/Details pair or the URL prefix.
            if (CheckControllerAndAction("Checkout", "Completed", false) || CheckControllerAndAction("Order", "Details", true) || _webHelper.GetThisPageUrl(false).StartsWith(ordercompletedurl, StringComparison.InvariantCultureIgnoreCase))
            {
                return PageType.OrderCompleted;
            }
            if (CheckControllerAndAction("Product", "ProductDetails", true))
            {
                return PageType.Products;
            }

            if (CheckControllerAndAction("Catalog", "Category", true))
            {
                return PageType.Categories;
            }
            if (CheckControllerAndAction("Catalog", "ProductsByTag", true))
            {
                return PageType.ProductTagPage;
            }
            if (CheckControllerAndAction("Catalog", "Manufacturer", true))
            {
                return PageType.Manufactures;
            }
            if (CheckControllerAndAction("Catalog", "Vendor", true))
            {
                return PageType.Vendors;
            }
            if (CheckControllerAndAction("Home", "Index", true))
            {
                return PageType.HomePage;
            }
            // These three pairs must stay the same as the Search case in
            // CreateTrackingScriptsAsync for a page classified as Search to receive search code.
            if (CheckControllerAndAction("Catalog", "Search", true) || CheckControllerAndAction("Catalog7Spikes", "AjaxFiltersSearch", true) || CheckControllerAndAction("SpeedFilters", "SearchPage", true))
            {
                return PageType.Search;
            }
            if (CheckControllerAndAction("ArticleRead", "ArticlePost", true))
            {
                return PageType.Articles;
            }
            // The blog page may be served by either of two controllers with the same action name.
            if (CheckControllerAndAction("Blog", "BlogPost", true) || CheckControllerAndAction("BlogExtension", "BlogPost", true))
            {
                return PageType.Blogs;
            }
            if (CheckControllerAndAction("News", "NewsItem", true))
            {
                return PageType.News;
            }
            if (CheckControllerAndAction("TopicDetails", "Topic", true))
            {
                return PageType.Topics;
            }
            if (CheckControllerAndAction("Customer", "RegisterResult", true))
            {
                return PageType.CompleteRegistration;
            }
            // The cart and wishlist pages map to the AddToCart and AddToWishlist types.
            // CreateTrackingScriptsAsync then asks the helper for the total of the matching cart
            // type.
            if (CheckControllerAndAction("ShoppingCart", "Cart", true))
            {
                return PageType.AddToCart;
            }
            if (CheckControllerAndAction("ShoppingCart", "Wishlist", true))
            {
                return PageType.AddToWishlist;
            }
            // The individual checkout steps are tested before the general checkout entry points
            // below, so for example Checkout/ShippingAddress keeps its own type.
            if (CheckControllerAndAction("Checkout", "ShippingAddress", true))
            {
                return PageType.CheckoutShippingAddress;
            }
            if (CheckControllerAndAction("Checkout", "ShippingMethod", true))
            {
                return PageType.CheckoutShippingMethod;
            }
            if (CheckControllerAndAction("Checkout", "PaymentMethod", true))
            {
                return PageType.CheckoutPaymentMethod;
            }
            if (CheckControllerAndAction("Checkout", "PaymentInfo", true))
            {
                return PageType.CheckoutPaymentInfo;
            }
            if (CheckControllerAndAction("Checkout", "Confirm", true))
            {
                return PageType.CheckoutConfirm;
            }
            // Many checkout entry pairs, plus any URL starting with the store's onepagecheckout
            // path, count as the start of checkout.
            if (CheckControllerAndAction("Checkout", "Index", true) || CheckControllerAndAction("Checkout", "BillingAddress", true) || CheckControllerAndAction("Checkout", "OnePageCheckout", true) || CheckControllerAndAction("SimpleCheckout", "SimpleCheckout", true) || CheckControllerAndAction("SimpleCheckout", "Index", true) || CheckControllerAndAction("Customer", "CheckoutAsGuest", true) || CheckControllerAndAction("RealOnePageCheckout", "RealOnePageCheckout", true) || _webHelper.GetThisPageUrl(false).StartsWith(onePageCheckoutUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                return PageType.InitiateCheckout;
            }

            // AllPages is returned when no rule matched.
            return pageType;
        }


        /// <summary>
        /// Stores the request state that every other public method reads. It must be called before
        /// GetCurrentPageType and PrepareTrackingScriptsAsync for each request, and calling it
        /// again replaces the previous request's state.
        /// </summary>
        public virtual void Init(HttpContext httpContext, string controllername, string actionname, IUrlHelper urlHelper)
        {
            this.controllername = controllername;
            this.actionname = actionname;
            this.httpContext = httpContext;
            this.urlHelper = urlHelper;
        }

        /// <summary>
        /// Returns the final script for one tracking code on the given page type. It first runs the
        /// dynamic path when needed, then replaces each known token in the combined text. Token
        /// substitution runs after the merge, so tokens appearing in helper output are replaced as
        /// well.
        /// </summary>
        public virtual async Task<string> PrepareTrackingScriptsAsync(TrackingCodeCache tr, PageType pageType)
        {
            // A null stored script is treated as empty, so the Contains checks below cannot fail
            // on null.
            string templatedynamiccode = tr.TrackingScript ?? "";
            // The dynamic path runs for templates with the placeholder and always for
            // order-completed pages. This lets the order helper's output replace a stored script
            // that has no placeholder.
            if (templatedynamiccode.Contains("%TEMPLATE_DYNAMIC_CODE%") || (pageType == PageType.OrderCompleted))
            {
                templatedynamiccode = await CreateTrackingScriptsAsync(tr, pageType);
                // Whitespace-only or very short results are returned without token substitution;
                // for example, an order page with no order output returns the three-space filler.
                if (String.IsNullOrWhiteSpace(templatedynamiccode) || templatedynamiccode.Length <= 2)
                {
                    return templatedynamiccode;
                }
            }
            // The customer is loaded once and shared by all customer tokens. Each token handles a
            // null customer on its own.
            Customer customer = await _workContext.GetCurrentCustomerAsync();
            if (templatedynamiccode.Contains("%UniqueUserId%"))
            {
                // With no customer the replacement value is null, and string.Replace with a null
                // value removes the token.
                templatedynamiccode = templatedynamiccode.Replace("%UniqueUserId%", customer?.Id.ToString());

            }
            if (templatedynamiccode.Contains("%CustomerEmail%"))
            {
                // A null or empty email is passed through unchanged by the fix-up, so the token is
                // removed.
                templatedynamiccode = templatedynamiccode.Replace("%CustomerEmail%", FixIllegalJavaScriptChars(customer?.Email));
            }
            if (templatedynamiccode.Contains("%CustomerPhoneNumber%"))
            {
                string phonenumber = "";
                if (customer != null)
                {
                    // The phone number is read from the customer's generic attributes and stays ""
                    // when there is no customer.
                    phonenumber = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.PhoneAttribute);
                }
                templatedynamiccode = templatedynamiccode.Replace("%CustomerPhoneNumber%", FixIllegalJavaScriptChars(phonenumber));
            }
            if (templatedynamiccode.Contains("%CustomerFullName%"))
            {
                if (customer != null)
                {
                    // The full name comes from the customer service and goes through the
                    // JavaScript fix-up like the other text values.
                    templatedynamiccode = templatedynamiccode.Replace("%CustomerFullName%", FixIllegalJavaScriptChars(await _customerService.GetCustomerFullNameAsync(customer)));
                }
                else
                {
                    templatedynamiccode = templatedynamiccode.Replace("%CustomerFullName%", "");
                }
            }

            if (templatedynamiccode.Contains("%AllCustomerRoles%"))
            {
                string roles = "";
                if (customer != null)
                {
                    var cproles = await _customerService.GetCustomerRolesAsync(customer);
                    // Role names are joined with commas and no spaces; for example, roles named A
                    // and B give "A,B". With no customer the token becomes "".
                    roles = string.Join(",", cproles.Select(cr => cr.Name));
                }
                templatedynamiccode = templatedynamiccode.Replace("%AllCustomerRoles%", roles);
            }


            if (templatedynamiccode.Contains("%PageType%"))
            {
                // Maps each page type to a fixed lowercase word. Several types share a word:
                // AddToCart and ShoppingCartPage both give "cart", and InitiateCheckout and
                // CheckoutBillingAddress both give "initiatecheckout". Any unlisted type, AllPages
                // included, gives "anotherpage".
                switch (pageType)
                {
                    case PageType.AddToCart:
                    case PageType.ShoppingCartPage:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "cart");
                        break;
                    case PageType.AddToWishlist:
                    case PageType.WishlistPage:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "wishlist");
                        break;
                    case PageType.Search:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "search");
                        break;
                    case PageType.Products:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "product");
                        break;
                    case PageType.Categories:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "category");
                        break;
                    case PageType.Manufactures:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "manufacturer");
                        break;
                    case PageType.ProductTagPage:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "producttag");
                        break;
                    case PageType.Vendors:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "vendor");
                        break;
                    case PageType.OrderCompleted:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "ordercompleted");
                        break;
                    case PageType.HomePage:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "homepage");
                        break;
                    case PageType.CompleteRegistration:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "completeregistration");
                        break;
                    case PageType.InitiateCheckout:
                    case PageType.CheckoutBillingAddress:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "initiatecheckout");
                        break;
                    case PageType.CheckoutShippingAddress:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "checkoutshippingaddress");
                        break;
                    case PageType.CheckoutShippingMethod:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "checkoutshippingmethod");
                        break;
                    case PageType.CheckoutPaymentMethod:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "checkoutpaymentmethod");
                        break;
                    case PageType.CheckoutPaymentInfo:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "checkoutpaymentinfo");
                        break;
                    case PageType.CheckoutConfirm:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "checkoutconfirm");
                        break;
                    case PageType.Articles:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "article");
                        break;
                    case PageType.News:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "news");
                        break;
                    case PageType.Blogs:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "blog");
                        break;
                    case PageType.Topics:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "topic");
                        break;
                    default:
                        templatedynamiccode = templatedynamiccode.Replace("%PageType%", "anotherpage");
                        break;
                }
            }
            // This token is always removed, with nothing put in its place.
            if (templatedynamiccode.Contains("%ProductIds%"))
            {
                templatedynamiccode = templatedynamiccode.Replace("%ProductIds%", "");
            }
            // The five product tokens are resolved together. When no product model is available
            // they fall back to empty text, and to "0.00" for the price.
            if (templatedynamiccode.Contains("%ProductId%") || templatedynamiccode.Contains("%ProductPrice%") || templatedynamiccode.Contains("%ProductName%") || templatedynamiccode.Contains("%ProductUrl%") || templatedynamiccode.Contains("%ProductPictureUrl%"))
            {
                string productid = "";
                string productprice = "0.00";
                string producturl = "";
                string productpictureurl = "";
                string productname = "";
                // Product values are filled when the page is a product page or the tracking code
                // lists Products among its page types. Either way, a ProductDetailsModel must be
                // present in Items.
                if ((pageType == PageType.Products || tr.PageTypeIds.Contains((int)PageType.Products)) && httpContext != null)
                {

                    if (httpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextID) && httpContext.Items[TrackingCodeDefaults.HttpContextID] != null)
                    {
                        if (httpContext.Items[TrackingCodeDefaults.HttpContextID] is ProductDetailsModel)
                        {
                            ProductDetailsModel productmodel = (ProductDetailsModel)httpContext.Items[TrackingCodeDefaults.HttpContextID];

                            // Each value is computed only if its token appears, so a product
                            // lookup for a non-Id key happens only when %ProductId% is used.
                            if (templatedynamiccode.Contains("%ProductId%"))
                            {
                                productid = await GetProductIdForTrackingCodeAsync(tr, productmodel.Id);
                            }
                            if (templatedynamiccode.Contains("%ProductPrice%"))
                            {
                                if (productmodel.ProductPrice != null)
                                {
                                    // The model price is written with two decimals in invariant
                                    // culture; for example 19.9 becomes "19.90". A null price
                                    // model keeps "0.00".
                                    productprice = productmodel.ProductPrice.PriceValue.ToString("0.00", CultureInfo.InvariantCulture);
                                }
                            }
                            if (templatedynamiccode.Contains("%ProductName%"))
                            {
                                productname = FixIllegalJavaScriptChars(productmodel.Name);
                            }
                            if (templatedynamiccode.Contains("%ProductUrl%"))
                            {
                                // The product URL is the store location followed by the model's
                                // SeName.
                                producturl = _webHelper.GetStoreLocation(false) + productmodel.SeName;
                            }
                            if (templatedynamiccode.Contains("%ProductPictureUrl%"))
                            {
                                if (productmodel.PictureModels != null && productmodel.PictureModels.Any())
                                {
                                    // Only the first picture's full-size URL is used; with no
                                    // pictures the value stays "".
                                    productpictureurl = productmodel.PictureModels[0].FullSizeImageUrl;
                                }
                            }
                        }

                    }

                }

                // The replacements run after the lookup, so each present token is replaced even
                // when only the defaults were available.
                if (templatedynamiccode.Contains("%ProductId%"))
                {
                    templatedynamiccode = templatedynamiccode.Replace("%ProductId%", productid);
                }
                if (templatedynamiccode.Contains("%ProductPrice%"))
                {
                    templatedynamiccode = templatedynamiccode.Replace("%ProductPrice%", productprice);
                }
                if (templatedynamiccode.Contains("%ProductName%"))
                {
                    templatedynamiccode = templatedynamiccode.Replace("%ProductName%", productname);
                }
                if (templatedynamiccode.Contains("%ProductUrl%"))
                {
                    templatedynamiccode = templatedynamiccode.Replace("%ProductUrl%", producturl);
                }
                if (templatedynamiccode.Contains("%ProductPictureUrl%"))
                {
                    templatedynamiccode = templatedynamiccode.Replace("%ProductPictureUrl%", productpictureurl);
                }

            }

            if (templatedynamiccode.Contains("%Currency%"))
            {
                // The currency token is replaced last with the working currency code of the
                // current work context.
                templatedynamiccode = templatedynamiccode.Replace("%Currency%", (await _workContext.GetWorkingCurrencyAsync()).CurrencyCode);
            }
            // Returns the template with every handled token replaced. Tokens not listed here are
            // left as they are.
            return templatedynamiccode;
        }
    }
}

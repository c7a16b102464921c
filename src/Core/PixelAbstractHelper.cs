/*
 * Base class for tracking-pixel helpers that build page scripts, with shared lookups for carts,
 * customers, product keys and orders. The constructor pulls every service and setting from the
 * engine container and fixes the debug flag. Protected helpers turn cart totals into
 * working-currency amounts, build product keys from the tracking code's ProductKey setting, and
 * return an order only once per tracking code and script position. Every public page method
 * returns an empty string here, so a page gets no script unless a subclass overrides that method.
 * Init must run before code that reads urlHelper.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Extensions;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Discounts;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Models.Catalog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    public abstract class PixelAbstractHelper : IPixelHelper
    {
        #region Constants
        /// <summary>
        /// Generic attribute name marking an order as handled; {0} takes the tracking code Id and
        /// {1} its ScriptPosition, so for Id 5 the name starts with
        /// "TrackingCodeManager.OrderAlreadyProcessed.5-" and each position of the same code is
        /// tracked separately.
        /// </summary>
        protected const string ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME = "TrackingCodeManager.OrderAlreadyProcessed.{0}-{1}";
        #endregion

        #region Fields
        protected readonly IProductService _productService;
        protected readonly ICategoryService _categoryService;
        protected readonly IAddressService _addressService;
        protected readonly ICountryService _countryService;
        protected readonly IStateProvinceService _stateProvinceService;
        protected readonly ICustomerService _customerService;
        protected readonly IStoreService _storeService;
        protected readonly ICurrencyService _currencyService;
        protected readonly IOrderService _orderService;
        protected readonly IDiscountService _discountService;
        protected readonly IShoppingCartService _shoppingCartService;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILocalizationService _localizationService;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductAttributeParser _productAttributeParser;
        protected readonly ITaxService _taxService;
        protected readonly IEventPublisher _eventPublisher;
        protected readonly ITokenizer _tokenizer;
        protected readonly IWorkContext _workContext;
        protected readonly IStoreContext _storeContext;
        protected readonly IWebHelper _webHelper;
        protected readonly IUserAgentHelper _userAgentHelper;
        /// <summary>
        /// Not readonly and not resolved in the constructor: it stays null until Init is called
        /// with the request's IUrlHelper.
        /// </summary>
        protected IUrlHelper urlHelper;
        protected readonly CurrencySettings _currencySettings;
        protected readonly TrackingCodeManagerSettings _trackingCodeManagerSettings;
        /// <summary>
        /// Copied from settings once at construction, so a later settings change does not affect an
        /// existing instance.
        /// </summary>
        private bool showDebugInfo;
        private readonly FNSLogger _fnsLogger;
        #endregion

        #region Constructor
        /// <summary>
        /// Parameterless, so subclasses can be created without constructor injection; everything is
        /// resolved through the EngineContext service locator, which therefore must be initialised
        /// first. IOrderTotalCalculationService is not among these and is resolved per call in
        /// GetShoppingCartTotalAsync.
        /// </summary>
        public PixelAbstractHelper()
        {
            _productService = EngineContext.Current.Resolve<IProductService>();
            _categoryService = EngineContext.Current.Resolve<ICategoryService>();
            _addressService = EngineContext.Current.Resolve<IAddressService>();
            _countryService = EngineContext.Current.Resolve<ICountryService>();
            _stateProvinceService = EngineContext.Current.Resolve<IStateProvinceService>();
            _customerService = EngineContext.Current.Resolve<ICustomerService>();
            _storeService = EngineContext.Current.Resolve<IStoreService>();
            _currencyService = EngineContext.Current.Resolve<ICurrencyService>();
            _orderService = EngineContext.Current.Resolve<IOrderService>();
            _discountService = EngineContext.Current.Resolve<IDiscountService>();
            _shoppingCartService = EngineContext.Current.Resolve<IShoppingCartService>();
            _genericAttributeService = EngineContext.Current.Resolve<IGenericAttributeService>();
            _localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            _taxService = EngineContext.Current.Resolve<ITaxService>();
            _eventPublisher = EngineContext.Current.Resolve<IEventPublisher>();
            _tokenizer = EngineContext.Current.Resolve<ITokenizer>();
            _productAttributeService = EngineContext.Current.Resolve<IProductAttributeService>();
            _productAttributeParser = EngineContext.Current.Resolve<IProductAttributeParser>();
            _workContext = EngineContext.Current.Resolve<IWorkContext>();
            _storeContext = EngineContext.Current.Resolve<IStoreContext>();
            _webHelper = EngineContext.Current.Resolve<IWebHelper>();
            _userAgentHelper = EngineContext.Current.Resolve<IUserAgentHelper>();
            _currencySettings = EngineContext.Current.Resolve<CurrencySettings>();
            _trackingCodeManagerSettings = EngineContext.Current.Resolve<TrackingCodeManagerSettings>();

            // Must follow the settings resolution above; the same flag is passed to the logger and
            // also checked in LogMessageAsync.
            showDebugInfo = _trackingCodeManagerSettings.showDebugInfo;
            _fnsLogger = new FNSLogger(showDebugInfo);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Messages are dropped when debug info is off.
        /// </summary>
        protected async Task LogMessageAsync(string message)
        {
            if (showDebugInfo)
                await _fnsLogger.LogMessageAsync(message);
        }

        protected string GetHttpProtocol()
        {
            // Yields the scheme string ("https" or "http") from whether the current request
            // connection is secured.
            return _webHelper.IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        }

        /// <summary>
        /// Cart of the given type (for example shopping cart or wishlist) for the current customer,
        /// limited to the current store.
        /// </summary>
        protected async Task<IList<ShoppingCartItem>> GetShoppingCartAsync(ShoppingCartType shoppingCart)
        {
            return await _shoppingCartService.GetShoppingCartAsync(
                await _workContext.GetCurrentCustomerAsync(),
                shoppingCart,
                (await _storeContext.GetCurrentStoreAsync()).Id);
        }

        /// <summary>
        /// Starts from the full cart total in primary store currency, optionally subtracts the tax
        /// total, then converts to the customer's working currency. Example: total 110 with tax 10
        /// and excludeTax true gives 100, which at a working-currency rate of 0.9 returns 90. If no
        /// cart total can be calculated, it falls back to the subtotal without discounts.
        /// </summary>
        protected async Task<decimal> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool excludeTax)
        {
            //get subtotal of shopping cart items
            var orderTotalCalculationService = EngineContext.Current.Resolve<IOrderTotalCalculationService>();
            decimal totalPrice = 0;
            var shoppingCartTotal = (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
            // Tax is removed before currency conversion, so both amounts are still in primary
            // store currency when subtracted.
            if (shoppingCartTotal.HasValue && excludeTax)
                shoppingCartTotal -= (await orderTotalCalculationService.GetTaxTotalAsync(cart)).taxTotal;
            if (shoppingCartTotal.HasValue)
            {
                totalPrice = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shoppingCartTotal.Value, await _workContext.GetWorkingCurrencyAsync());
            }
            else
            {
                // Only the third tuple element (subtotal without discount) is used; the second
                // argument asks for tax included when excludeTax is false, so the fallback follows
                // the same tax choice as the main path.
                var (_, _, subTotalWithoutDiscountBase, _, _) = await orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, !excludeTax);
                totalPrice = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(subTotalWithoutDiscountBase, await _workContext.GetWorkingCurrencyAsync());
            }

            return totalPrice;
        }//GetShoppingCartTotal

        /// <summary>
        /// Returns the current customer's email when it is non-blank; otherwise the caller's
        /// default, which is an empty string when none is given (for example a customer with no
        /// stored email).
        /// </summary>
        protected async Task<string> GetCustomerEmailAsync(string email = "")
        {
            //get current customer email
            //logged-in user
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer != null)
            {
                if (!string.IsNullOrWhiteSpace(customer.Email))
                {
                    email = customer.Email;
                }
            }
            return email;
        }//GetCustomerEmail

        /// <summary>
        /// Maps each product/attributes pair to its tracking key, skips blank keys and removes
        /// duplicates while keeping first-seen order. With maxItems above 0 it stops once that many
        /// distinct keys exist; 0 or less means no limit. Example: keys A, A, B, C with maxItems 2
        /// return [A, B].
        /// </summary>
        protected async Task<IList<string>> GetProductIdKeys(TrackingCodeCache trackingCode, IList<ProductKeyAttribute> productIds, int maxItems = 0)
        {
            List<string> productKeys = new List<string>();
            foreach (var item in productIds)
            {
                var pid = await GetProductIdForTrackingCodeAsync(trackingCode, item.ProductId, item.AttributesXml);
                if (!string.IsNullOrWhiteSpace(pid))
                {
                    if (!productKeys.Contains(pid))
                    {
                        productKeys.Add(pid);
                    }

                    // Checked after every non-blank key, including a duplicate that was not added,
                    // so the count only reaches the limit on distinct keys.
                    if (maxItems > 0 && productKeys.Count() >= maxItems)
                    {
                        break;
                    }
                }
            }
            return productKeys;
        }//GetProductIdKeys

        /// <summary>
        /// Checks run in a fixed order and the first match wins: an admin who is also working as a
        /// vendor reports "Admin", and a registered system account reports "SystemAccount". The
        /// vendor test uses the work context's current vendor, not the customer's roles.
        /// </summary>
        protected async Task<string> GetCustomerRoleAsync()
        {
            //get current customer role
            //logged-in user
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer is null)
            {
                return "Unknown";
            }

            if (await _customerService.IsAdminAsync(customer))
            {
                return "Admin";
            }

            if (await _workContext.GetCurrentVendorAsync() is not null)
            {
                return "Vendor";
            }

            if (customer.IsSystemAccount)
            {
                return "SystemAccount";
            }

            if (await _customerService.IsGuestAsync(customer))
            {
                return "Guest";
            }
            if (await _customerService.IsRegisteredAsync(customer))
            {
                return "Registered";
            }

            return "Unknown";
        }//GetCustomerRole

        /// <summary>
        /// Null or empty input is returned unchanged so the extension method is never called on it.
        /// </summary>
        protected string FixIllegalJavaScriptChars(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text.FixIllegalJavaScriptChars();
        }//FixIllegalJavaScriptChars

        /// <summary>
        /// Throws when the configured primary store currency id does not load, instead of returning
        /// null.
        /// </summary>
        protected async Task<Currency> GetPrimaryStoreCurrencyAsync()
        {
            var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (currency == null)
                throw new Exception("Cannot load primary store currency");

            return currency;
        }//GetPrimaryStoreCurrency

        /// <summary>
        /// Builds one product's key from trackingCode.ProductKey. With the Id key and no attributes
        /// it returns the id without loading the product, so even an id with no product yields its
        /// number; every other path returns "" when the product is missing. An unrecognised key
        /// value also returns "".
        /// </summary>
        protected async Task<string> GetProductIdForTrackingCodeAsync(TrackingCodeCache trackingCode, int productId, string attributesXml = null)
        {
            if (string.IsNullOrEmpty(attributesXml) && trackingCode.ProductKey == ProductKey.Id)
                return productId.ToString().Trim();

            var productkey = "";
            var product = await _productService.GetProductByIdAsync(productId);
            if (product == null)
                return productkey;

            switch (trackingCode.ProductKey)
            {
                case ProductKey.Id:
                    //attributes may have separate Ids
                    if (!string.IsNullOrEmpty(attributesXml))
                    {
                        // A product attribute combination matching the attributes XML gets its own
                        // key, for example product 12 with combination 7 gives "12_7"; with no
                        // match the plain product id is used.
                        var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
                        if (combination != null)
                        {
                            productkey = $"{product.Id}_{combination.Id}";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(productkey))
                    {
                        productkey = productId.ToString();
                    }

                    break;
                case ProductKey.ManufacturerPartNumber:
                    // With attributes, the product service formats the part number from the
                    // attributes XML; without them the product's own value is used, trimmed, with
                    // null becoming "". The Sku and Gtin cases follow the same pattern.
                    if (!string.IsNullOrWhiteSpace(attributesXml))
                    {
                        productkey = (await _productService.FormatMpnAsync(product, attributesXml));
                    }
                    else
                    {
                        productkey = (product.ManufacturerPartNumber ?? "").Trim();
                    }

                    break;
                case ProductKey.Sku:
                    if (!string.IsNullOrWhiteSpace(attributesXml))
                    {
                        productkey = (await _productService.FormatSkuAsync(product, attributesXml));
                    }
                    else
                    {
                        productkey = (product.Sku ?? "").Trim();
                    }
                    break;
                case ProductKey.Gtin:
                    if (!string.IsNullOrWhiteSpace(attributesXml))
                    {
                        productkey = (await _productService.FormatGtinAsync(product, attributesXml));
                    }
                    else
                    {
                        productkey = (product.Gtin ?? "").Trim();
                    }
                    break;
                default:
                    break;
            }

            return productkey;
        }//GetProductIdForTrackingCode

        /// <summary>
        /// Appends to the caller's list instead of returning a value, and does not remove
        /// duplicates. A product with attributes and stored combinations adds one key per
        /// combination. Otherwise it adds the single-product key, which for a missing product under
        /// a non-Id key is an empty string.
        /// </summary>
        protected async Task GetProductIdForTrackingCodeAsync(TrackingCodeCache trackingCode, ProductDetailsModel model, IList<string> productIds)
        {
            // The attributes come from the view model, while the combinations below are loaded
            // fresh from the product attribute service.
            if (model.ProductAttributes.Any())
            {
                var product = await _productService.GetProductByIdAsync(model.Id);
                if (product != null)
                {
                    var combs = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
                    if (combs.Any())
                    {
                        foreach (var item in combs)
                        {
                            switch (trackingCode.ProductKey)
                            {
                                case ProductKey.Id:
                                    //attributes may have separate Ids
                                    productIds.Add($"{product.Id}_{item.Id}");
                                    break;
                                case ProductKey.ManufacturerPartNumber:
                                    // Combinations with a blank part number are skipped, so the
                                    // list can hold fewer entries than there are combinations; Sku
                                    // and Gtin behave the same way.
                                    if (!string.IsNullOrWhiteSpace(item.ManufacturerPartNumber))
                                    {
                                        productIds.Add(item.ManufacturerPartNumber.Trim());
                                    }

                                    break;
                                case ProductKey.Sku:
                                    if (!string.IsNullOrWhiteSpace(item.Sku))
                                    {
                                        productIds.Add(item.Sku.Trim());
                                    }
                                    break;
                                case ProductKey.Gtin:
                                    if (!string.IsNullOrWhiteSpace(item.Gtin))
                                    {
                                        productIds.Add(item.Gtin.Trim());
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        productIds.Add(await GetProductIdForTrackingCodeAsync(trackingCode, model.Id));
                    }
                }
                else
                {
                    productIds.Add(await GetProductIdForTrackingCodeAsync(trackingCode, model.Id));
                }

            }
            else
            {
                productIds.Add(await GetProductIdForTrackingCodeAsync(trackingCode, model.Id));
            }
        }//GetProductIdForTrackingCode

        /// <summary>
        /// Uses the numeric order id or the custom order number (null becomes ""), then trims and
        /// escapes it for use in JavaScript.
        /// </summary>
        protected string GetTransactionKey(TrackingCodeCache trackingCode, Order order)
        {
            string transactionKey = "";
            if (trackingCode.TransactionKey == TransactionKey.Id)
                transactionKey = order.Id.ToString();
            else
                transactionKey = order.CustomOrderNumber ?? "";
            return transactionKey.Trim().FixIllegalJavaScriptChars();
        }//GetTransactionKey

        /// <summary>
        /// Returns null for id 0, a missing order, an order created more than one day ago (for
        /// example 25 hours earlier), or an order whose processed flag is already true for this
        /// tracking code and script position. This method only reads the flag; an absent attribute
        /// reads as false.
        /// </summary>
        protected async Task<Order> GetOrderByIdAsync(TrackingCodeCache trackingCode, int orderId)
        {
            if (orderId == 0)
                return null;

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return null;

            if (order.CreatedOnUtc.AddDays(1) < DateTime.UtcNow)
                return null;

            //trigger order completed script only once
            var gaOrderScriptAlreadyRenderedAttributeName = string.Format(ORDER_ALREADY_PROCESSED_ATTRIBUTE_NAME, trackingCode.Id, trackingCode.ScriptPosition);
            var orderAlreadyProcessed = await _genericAttributeService.GetAttributeAsync<bool>(order, gaOrderScriptAlreadyRenderedAttributeName);
            if (orderAlreadyProcessed)
                return null;

            return order;
        }//GetOrderById

        #endregion
        #region Public Methods

        /// <summary>
        /// Stores the request's URL helper for subclasses; call it before any page method that
        /// builds URLs with urlHelper.
        /// </summary>
        public virtual void Init(IUrlHelper urlHelper)
        {
            this.urlHelper = urlHelper;
        }//Init

        /// <summary>
        /// Default page methods: each returns a completed task with an empty string, meaning no
        /// script for that page unless a subclass overrides it.
        /// </summary>
        public virtual Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart)
        {
            return Task.FromResult("");
        }//GetShoppingCartTotalAsync

        public virtual Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model)
        {
            return Task.FromResult("");
        }//GetSearchPageScriptAsync

        public virtual Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model)
        {
            return Task.FromResult("");
        }//GetProductViewPage

        public virtual Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model)
        {
            return Task.FromResult("");
        }//GetCategoryViewPage

        public virtual Task<string> GetProductsByTagViewPageAsync(TrackingCodeCache trackingCode, ProductsByTagModel model)
        {
            return Task.FromResult("");
        }//GetProductsByTagViewPage

        public virtual Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model)
        {
            return Task.FromResult("");
        }//GetManufacturerViewPage

        public virtual Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model)
        {
            return Task.FromResult("");
        }//GetVendorViewPage

        public virtual Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId)
        {
            return Task.FromResult("");
        }//GetOrderCompletedPage

        public virtual Task<string> GetHomePageScriptAsync(TrackingCodeCache tr)
        {
            return Task.FromResult("");
        }//GetHomePageScriptAsync

        public virtual Task<string> GetCompleteRegistrationPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetCompleteRegistrationPageScriptAsync

        public virtual Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetInitiateCheckoutPageScriptAsync

        public virtual Task<string> GetCheckoutShippingAddressPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetCheckoutShippingAddressPageScriptAsync

        public virtual Task<string> GetCheckoutShippingMethodPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetCheckoutShippingMethodPageScriptAsync

        public virtual Task<string> GetCheckoutPaymentMethodPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetCheckoutPaymentMethodPageScriptAsync

        public virtual Task<string> GetCheckoutPaymentInfoPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetCheckoutPaymentInfoPageScriptAsync

        public virtual Task<string> GetCheckoutConfirmPageScriptAsync(TrackingCodeCache trackingCode)
        {
            return Task.FromResult("");
        }//GetCheckoutConfirmPageScriptAsync

        public virtual Task<string> GetAnotherPagesViewPageScriptAsync(TrackingCodeCache trackingCode, PageType pageType)
        {
            return Task.FromResult("");
        }//GetAnotherPagesViewPageScriptAsync

        /// <summary>
        /// Product id paired with its selected attributes XML; the input item type for
        /// GetProductIdKeys.
        /// </summary>
        public class ProductKeyAttribute
        {
            public int ProductId { set; get; }
            public string AttributesXml { set; get; }
        }//ProductKeyAttribute

        #endregion

    }//PixelAbstractHelper

}//Namespace

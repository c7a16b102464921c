/*
 * Declares the contract for building tracking script text for one cached tracking code on a given
 * kind of page. An Init call supplies an IUrlHelper, then one method per page kind returns the
 * script as a string asynchronously. Most methods take the TrackingCodeCache entry and, where the
 * page has one, the matching Nop web model.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    /// <summary>
    /// The URL helper arrives through Init rather than as a method argument, so Init is called
    /// before the page methods that rely on it.
    /// </summary>
    public interface IPixelHelper
    {
        /// <summary>
        /// initializer
        /// </summary>
        /// <param name="urlHelper"></param>
        void Init(IUrlHelper urlHelper);
        /// <summary>
        /// AddToBasketScript: Facebook Pixel
        /// UpdateScript: cartDH.addBasketItem
        /// PurchaseScript: orderDH.addOrder
        /// ProductsClickScript: productClickDH.addProductClick
        /// ProductDisplayScript: productView⇒DH.addProduct, productView⇒DH.setDefaultCurrency
        /// BasketDisplayScript: cartView⇒DH.addBasketItem, cartView⇒DH.setDefaultCurrency
        /// </summary>
        /// <param name="trackingCode"></param>
        /// <param name="shoppingCart"></param>
        /// <returns></returns>
        Task<string> GetShoppingCartTotalAsync(TrackingCodeCache trackingCode, ShoppingCartType shoppingCart);

        /// <summary>
        /// Receives the search page's SearchModel along with the cached tracking code.
        /// </summary>
        Task<string> GetSearchPageScriptAsync(TrackingCodeCache trackingCode, SearchModel model);
        /// <summary>
        /// PageName: Product-View
        /// </summary>
        /// <param name="trackingCode"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<string> GetProductViewPageAsync(TrackingCodeCache trackingCode, ProductDetailsModel model);
        /// <summary>
        /// PageName: Product-Category-View
        /// </summary>
        /// <param name="trackingCode"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        Task<string> GetCategoryViewPageAsync(TrackingCodeCache trackingCode, CategoryModel model);
        Task<string> GetProductsByTagViewPageAsync(TrackingCodeCache trackingCode, ProductsByTagModel model);
        Task<string> GetManufacturerViewPageAsync(TrackingCodeCache trackingCode, ManufacturerModel model);
        Task<string> GetVendorViewPageAsync(TrackingCodeCache trackingCode, VendorModel model);
        /// <summary>
        /// Takes only the order id, not a model, unlike the catalog page methods.
        /// </summary>
        Task<string> GetOrderCompletedPageAsync(TrackingCodeCache trackingCode, int orderId);

        Task<string> GetHomePageScriptAsync(TrackingCodeCache tr);

        Task<string> GetCompleteRegistrationPageScriptAsync(TrackingCodeCache trackingCode);
        Task<string> GetInitiateCheckoutPageScriptAsync(TrackingCodeCache trackingCode);
        Task<string> GetCheckoutShippingAddressPageScriptAsync(TrackingCodeCache trackingCode);
        Task<string> GetCheckoutShippingMethodPageScriptAsync(TrackingCodeCache trackingCode);
        Task<string> GetCheckoutPaymentMethodPageScriptAsync(TrackingCodeCache trackingCode);
        Task<string> GetCheckoutPaymentInfoPageScriptAsync(TrackingCodeCache trackingCode);
        Task<string> GetCheckoutConfirmPageScriptAsync(TrackingCodeCache trackingCode);
        /// <summary>
        /// Unlike the other methods, whose page is fixed by the method itself, this one receives
        /// the PageType.
        /// </summary>
        Task<string> GetAnotherPagesViewPageScriptAsync(TrackingCodeCache trackingCode, PageType pageType);
    }
}

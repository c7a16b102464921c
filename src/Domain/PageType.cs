/*
 * Numbers the kinds of page that tracking codes can target. Tracking codes store these values as
 * comma-separated ids, which are matched against the current page.
 */
namespace MelveVo.Plugin.Misc.TrackingCodeManager.Domain
{
    public enum PageType
    {
        Products = 1,
        Categories = 2,
        Manufactures = 3,
        Vendors = 4,
        Search = 10,
        AddToCart = 11,
        AddToWishlist = 12,
        CompleteRegistration = 13,
        OrderCompleted = 14,
        InitiateCheckout = 15,
        HomePage = 16,
        News = 17,
        Blogs = 18,
        Topics = 19,
        AnotherPages = 20,
        ProductTagPage = 21,
        ShoppingCartPage = 28,
        WishlistPage = 29,
        CheckoutBillingAddress = 22,
        CheckoutShippingAddress = 23,
        CheckoutShippingMethod = 24,
        CheckoutPaymentMethod = 25,
        CheckoutPaymentInfo = 26,
        CheckoutConfirm = 27,
        Articles = 30,
        /// <summary>
        /// Treated as a wildcard, matching every page during selection.
        /// </summary>
        AllPages = 9999,
    }
}

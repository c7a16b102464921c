/*
 * Maps each tracking tag type to the pages where its code may be rendered, and returns the page
 * enum values as a comma-separated string of integers. A single switch picks a fixed list for each
 * tag type, and several tag types share a branch. Any type not named falls through to the
 * order-completed page alone.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Extensions
{
    public static class TypeTagExtensions
    {
        /// <summary>
        /// return the page code of the pages involved
        /// </summary>
        /// <param name="typeTag">Tag type</param>
        /// <returns>Comma-separated page codes</returns>
        public static string GetSupportedPages(this TypeTag typeTag)
        {
            // This empty list is always replaced, since every branch, default included, assigns a
            // new list.
            var ints = new List<int>();

            switch (typeTag)
            {
                case TypeTag.GoogleAdsConversionTracking:
                    ints = new List<int>
                    {
                        (int)PageType.InitiateCheckout, (int)PageType.AddToCart, (int)PageType.OrderCompleted
                    };
                    break;

                // Enhanced conversion and tag manager conversion tracking both apply only to the
                // completed order page.
                case TypeTag.GoogleAdsEnhancedConversion:
                    ints = new List<int>
                    {
                        (int)PageType.OrderCompleted
                    };
                    break;

                case TypeTag.GoogleTagManagerConversionTracking:
                    ints = new List<int>
                    {
                        (int)PageType.OrderCompleted
                    };
                    break;

                case TypeTag.GoogleAdsTag:
                    ints = new List<int>
                    {
                        (int)PageType.Products, (int)PageType.Categories, (int)PageType.Manufactures,
                        (int)PageType.Vendors, (int)PageType.Search, (int)PageType.AddToCart,
                        (int)PageType.OrderCompleted
                    };
                    break;

                // Both remarketing variants share the widest list, covering catalog, content,
                // cart, wishlist, registration, checkout and order pages.
                case TypeTag.GoogleDynamicRemarketingOld:
                case TypeTag.GoogleDynamicRemarketing:
                    ints = new List<int>
                    {
                        (int)PageType.Products, (int)PageType.Categories, (int)PageType.Manufactures,
                        (int)PageType.Vendors, (int)PageType.Search, (int)PageType.HomePage, (int)PageType.AddToCart,
                        (int)PageType.AddToWishlist, (int)PageType.CompleteRegistration, (int)PageType.InitiateCheckout,
                        (int)PageType.OrderCompleted, (int)PageType.Articles, (int)PageType.News, (int)PageType.Blogs
                    };
                    break;

                // These tags use the single AllPages value instead of listing pages, so the result
                // holds one number.
                case TypeTag.FacebookPixel:
                case TypeTag.GoogleTagManager:
                case TypeTag.GoogleAnalytics:
                case TypeTag.GoogleUniversalAnalytics:
                case TypeTag.Skroutz:
                case TypeTag.TwitterPixel:
                    ints = new List<int>
                    {
                        (int)PageType.AllPages
                    };
                    break;

                case TypeTag.CriteoOneTag:
                    ints = new List<int>
                    {
                        (int)PageType.HomePage, (int)PageType.Categories, (int)PageType.Manufactures,
                        (int)PageType.Vendors, (int)PageType.OrderCompleted, (int)PageType.Search,
                        (int)PageType.Products, (int)PageType.AddToCart
                    };
                    break;
                // Same pages as the Criteo branch above, plus InitiateCheckout.
                case TypeTag.Linkwise:
                    ints = new List<int>
                    {
                        (int)PageType.HomePage, (int)PageType.Categories, (int)PageType.Manufactures,
                        (int)PageType.Vendors, (int)PageType.OrderCompleted, (int)PageType.Search,
                        (int)PageType.Products, (int)PageType.AddToCart, (int)PageType.InitiateCheckout
                    };
                    break;

                // Any other tag value, including a number outside the named members, is limited to
                // the order-completed page.
                default:
                    ints = new List<int>
                    {
                        (int)PageType.OrderCompleted
                    };
                    break;
            }

            // Values are joined without spaces in list order, so the GoogleAdsConversionTracking
            // branch yields the InitiateCheckout, AddToCart and OrderCompleted numbers as "a,b,c",
            // and a one-item list yields a lone number with no comma.
            return string.Join(",", ints.ToArray());
        }
    }
}

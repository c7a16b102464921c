/*
 * Renders the tracking scripts that belong in one widget zone of the current page. InvokeAsync
 * reads the controller and action from route data and normalizes them, maps the zone name to a
 * ScriptPosition, and loads a cached list of TrackingCodeCache entries for the current store and
 * position. Each entry holds only that position's script, with merchant id placeholders already
 * filled in. The list is then filtered by the page type that ITrackingCodeHelper reports, by type
 * tag, or for Custom codes by controller and action. The helper turns each remaining script into
 * final text, and the results are joined into raw HTML. Debug lines go to FNSLogger only when the
 * showDebugInfo setting is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Infrastructure.Cache;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Web.Framework.Components;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Components
{
    /// <summary>
    /// Registered as "TrackingCode". InvokeAsync receives the widget zone name and returns either
    /// raw HTML or empty content.
    /// </summary>
    [ViewComponent(Name = "TrackingCode")]
    public class TrackingCodeViewComponent : NopViewComponent
    {
        private readonly ITrackingCodeHelper _trackingCodeHelper;
        private readonly IStoreContext _storeContext;
        private readonly TrackingCodeManagerSettings _trackingCodeManagerSettings;
        private readonly FNSLogger _fnsLogger;
        /// <summary>
        /// Copied once from the settings in the constructor. It gates both logging and the building
        /// of debug strings for the life of this instance.
        /// </summary>
        private bool showDebugInfo;

        public TrackingCodeViewComponent(ITrackingCodeHelper trackingCodeHelper,
            IStoreContext storeContext,
            TrackingCodeManagerSettings trackingCodeManagerSettings)
        {
            _trackingCodeHelper = trackingCodeHelper;
            _storeContext = storeContext;
            _trackingCodeManagerSettings = trackingCodeManagerSettings;
            showDebugInfo = _trackingCodeManagerSettings.showDebugInfo;
            // The logger is created per component instance and gets the same debug flag.
            _fnsLogger = new FNSLogger(showDebugInfo);
        }

        /// <summary>
        /// Writes only when debug is on. Callers also test the flag before calling, so the
        /// interpolated message is not built when logging is off.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (showDebugInfo)
            {
                await _fnsLogger.LogMessageAsync(message);
            }
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            if (!_trackingCodeManagerSettings.Enable)
            {
                // When the plugin is disabled nothing is rendered, and no route, store or cache
                // work is done.
                return Content("");
            }

            if (string.IsNullOrWhiteSpace(widgetZone))
            {
                return Content("");
            }

            string controller = "";
            string action = "";

            // action / controller
            var routeData = RouteData;
            // RouteValueDictionary returns null for a missing key, and the later empty check
            // handles that. The try catches a value that is not a string, which makes the cast
            // throw.
            try
            {
                controller = (string)routeData.Values["controller"];
                action = (string)routeData.Values["action"];
            }
            catch
            {
                return Content("");
            }

            if (String.IsNullOrEmpty(controller) || String.IsNullOrEmpty(action))
            {
                return Content("");
            }

            // fix controllers from a store.theme. For example : AccessoriesOverriddenController
            if (controller.Contains("Overridden"))
            {
                // Route names from theme overrides are reduced to the base controller, so
                // "CatalogOverridden" becomes "Catalog". Only one of the two substrings is
                // removed, and every occurrence of it is removed.
                controller = controller.Replace("Overridden", "");
            }
            else if (controller.Contains("Override"))
            {
                controller = controller.Replace("Override", "");
            }

            // A Login request whose checkoutAsGuest route value is true is relabelled
            // Customer/CheckoutAsGuest, so page-type lookup and Custom matching see a separate
            // page. A value that is not a bool makes the cast throw, and checkoutAsGuest stays
            // false.
            if (controller.Equals("Customer") || controller.Equals("LoginWithEmail"))
            {
                if (action.Equals("Login") && routeData.Values.ContainsKey("checkoutAsGuest"))
                {
                    bool checkoutAsGuest = false;
                    try
                    {
                        checkoutAsGuest = (bool)routeData.Values["checkoutAsGuest"];
                    }
                    catch { }
                    if (checkoutAsGuest)
                    {
                        controller = "Customer";
                        action = "CheckoutAsGuest";
                    }
                }
            }

            if (showDebugInfo)
            {
                await LogMessageAsync($"TrackingCodeViewComponent. widgetZone={widgetZone}, controller={controller}, action={action}");
            }

            // Any zone not matched below keeps AfterStartBody. Comparisons ignore case, so
            // "HEAD_HTML_TAG" gives BeforeEndHead.
            ScriptPosition scriptPosition = ScriptPosition.AfterStartBody;
            if (widgetZone.Equals("head_html_tag", StringComparison.InvariantCultureIgnoreCase))
            {
                scriptPosition = ScriptPosition.BeforeEndHead;
            }
            else if (widgetZone.Equals("body_start_html_tag_after", StringComparison.InvariantCultureIgnoreCase))
            {
                scriptPosition = ScriptPosition.AfterStartBody;
            }
            else if (widgetZone.Equals("body_end_html_tag_before", StringComparison.InvariantCultureIgnoreCase))
            {
                scriptPosition = ScriptPosition.BeforeEndBody;
            }

            // Get TrackingCodes
            var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
            Store? store = await _storeContext.GetCurrentStoreAsync();
            int storeId = store.Id;

            // The key combines the store id and the position, so each store has up to three cached
            // lists. The settings Configure POST removes entries under the
            // TRACKINGCODE_PATTERN_KEY prefix.
            var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.TRACKINGCODE_STORE_ID_CacheKey, storeId, scriptPosition);
            // The factory runs only on a cache miss. Later requests reuse its list, so script text
            // and page ids reflect the tracking codes as they were when the entry was built.
            var trackingCodesCache = await staticCacheManager.GetAsync(cacheKey, async () =>
            {
                // are not deleted, are not archived, are published
                var trackingCodes = await EngineContext.Current.Resolve<ITrackingCodeService>().GetAllTrackingCodesAsync(storeId, pageIndex: 0, pageSize: Int32.MaxValue - 1, showHidden: false);
                var trackingCodesCacheResult = new List<TrackingCodeCache>();
                foreach (var trackingCode in trackingCodes)
                {
                    string trackingScript = "";
                    // Only the script for the current position is kept, and a code whose script is
                    // blank there is skipped. A code with both a head script and a body script
                    // therefore lands in two different cached lists.
                    if (scriptPosition == ScriptPosition.BeforeEndHead)
                    {
                        if (String.IsNullOrWhiteSpace(trackingCode.TrackingScriptBeforeEndHead))
                        {
                            continue;
                        }
                        trackingScript = trackingCode.TrackingScriptBeforeEndHead;
                    }
                    if (scriptPosition == ScriptPosition.AfterStartBody)
                    {
                        if (String.IsNullOrWhiteSpace(trackingCode.TrackingScriptAfterStartBody))
                        {
                            continue;
                        }
                        trackingScript = trackingCode.TrackingScriptAfterStartBody;
                    }
                    if (scriptPosition == ScriptPosition.BeforeEndBody)
                    {
                        if (String.IsNullOrWhiteSpace(trackingCode.TrackingScriptBeforeEndBody))
                        {
                            continue;
                        }
                        trackingScript = trackingCode.TrackingScriptBeforeEndBody;
                    }

                    // Example: "1, 16,x,9999" gives the tokens "1", "16", "x" and "9999". "x"
                    // fails TryParse and yields 0, which is dropped, leaving [1, 16, 9999].
                    string[] pageTypeStr = trackingCode.IncludeInPages.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var pageTypeIds = new List<int>();
                    foreach (var strTagId in pageTypeStr)
                    {
                        int.TryParse(strTagId, out var tagId);
                        if (tagId > 0)
                        {
                            pageTypeIds.Add(tagId);
                        }
                    }

                    string merchantId = trackingCode.MerchantId ?? "";
                    string googleId = merchantId;
                    // For GoogleAdsConversionTracking the id is cut at its first slash, so
                    // "X-1/abc" gives "X-1". With no slash, or a slash at index 0, the whole id is
                    // kept. Every other type uses the id unchanged.
                    if (trackingCode.TypeTag == TypeTag.GoogleAdsConversionTracking)
                    {
                        int pos = googleId.IndexOf('/');
                        if (pos > 0)
                        {
                            googleId = googleId.Substring(0, pos);
                        }
                    }
                    // %MerchantId% and {GOOGLEID} are substituted once, when the cache entry is
                    // built, not on each request.
                    trackingCodesCacheResult.Add(new TrackingCodeCache()
                    {
                        Id = trackingCode.Id,
                        TypeTag = trackingCode.TypeTag,
                        ScriptPosition = scriptPosition,
                        TrackingScript = (trackingScript ?? "").Replace("%MerchantId%", merchantId).Replace( "{GOOGLEID}", googleId),
                        PageTypeIds = pageTypeIds,
                        ProductKey = trackingCode.ProductKey,
                        TransactionKey = trackingCode.TransactionKey,
                        MerchantId = trackingCode.MerchantId,
                        HidePrivateData = trackingCode.HidePrivateData,
                        ExcludeTax = trackingCode.ExcludeTax,
                        ExcludeShippingFee = trackingCode.ExcludeShippingFee,
                        Controller = trackingCode.Controller,
                        Action = trackingCode.Action
                    });
                }
                return trackingCodesCacheResult;
            });

            if (showDebugInfo)
            {
                await LogMessageAsync($"TrackingCodeViewComponent. trackingCodeCache.Count={trackingCodesCache.Count}, widgetZone={widgetZone}");
            }

            // Nothing is configured for this store and position, so the page-type lookup is
            // skipped.
            if (!trackingCodesCache.Any())
            {
                return Content("");
            }

            // Init must run before GetCurrentPageType and PrepareTrackingScriptsAsync. It receives
            // the normalized controller and action, so the CheckoutAsGuest relabel affects the
            // page type.
            _trackingCodeHelper.Init(HttpContext, controller, action, Url);
            PageType pageType = _trackingCodeHelper.GetCurrentPageType(widgetZone);

            var trackingCodesActive = new List<TrackingCodeCache>();
            foreach (var tr in trackingCodesCache)
            {
                // A code matches on its exact page type or on AllPages. Three event pages also
                // match their related page: InitiateCheckout matches CheckoutBillingAddress,
                // AddToCart matches ShoppingCartPage, and AddToWishlist matches WishlistPage.
                // Example: on an InitiateCheckout (15) page, a code with ids [22] is active.
                if (tr.PageTypeIds.Contains((int)pageType) ||
                    tr.PageTypeIds.Contains((int)PageType.AllPages) ||
                    (pageType == PageType.InitiateCheckout && tr.PageTypeIds.Contains((int)PageType.CheckoutBillingAddress)) ||
                    (pageType == PageType.AddToCart && tr.PageTypeIds.Contains((int)PageType.ShoppingCartPage)) ||
                    (pageType == PageType.AddToWishlist && tr.PageTypeIds.Contains((int)PageType.WishlistPage)))
                {
                    trackingCodesActive.Add(tr);
                    continue;
                }
                // tracking code not supported selection of pages
                else if (tr.TypeTag == TypeTag.FacebookPixel
                    || tr.TypeTag == TypeTag.TwitterPixel
                    || tr.TypeTag == TypeTag.GoogleTagManager
                    || tr.TypeTag == TypeTag.GoogleDynamicRemarketing
                    || tr.TypeTag == TypeTag.GoogleDynamicRemarketingOld
                    || tr.TypeTag == TypeTag.GoogleAdsTag
                    )
                {
                    trackingCodesActive.Add(tr);
                    continue;
                }

                // A Custom code with no page match can still match by controller, ignoring case. A
                // blank Action accepts any action of that controller. Example: Controller
                // "catalog" with a blank Action matches Catalog/Category.
                if (tr.TypeTag == TypeTag.Custom)
                {
                    if (!String.IsNullOrWhiteSpace(tr.Controller) &&
                        tr.Controller.Equals(controller, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (String.IsNullOrWhiteSpace(tr.Action) ||
                            tr.Action.Equals(action, StringComparison.InvariantCultureIgnoreCase))
                        {
                            trackingCodesActive.Add(tr);
                            continue;
                        }
                    }
                }
            }

            if (!trackingCodesActive.Any())
            {
                return Content("");
            }

            // sb only gathers debug lines, which are logged once at the end. trackingBlock holds
            // the markup that is returned.
            var sb = new StringBuilder();
            if (showDebugInfo)
            {
                sb.AppendLine($"TrackingCodeViewComponent. trackingCodesActive.Count={trackingCodesActive.Count}, widgetZone={widgetZone}, pageType={pageType}, controler={controller}, action={action}");
            }

            var trackingBlock = new StringBuilder();
            foreach (var tr in trackingCodesActive)
            {
                if (showDebugInfo)
                {
                    sb.AppendLine($"   => added tr.Id={tr.Id}, tr.TypeTag={tr.TypeTag}");
                }

                // The helper produces the final text for this page type. Empty results are
                // skipped, so no blank lines are emitted.
                string script = await _trackingCodeHelper.PrepareTrackingScriptsAsync(tr, pageType);
                if (script.Length > 0)
                {
                    trackingBlock.AppendLine(script);
                }
            }
            if (showDebugInfo)
            {
                await LogMessageAsync(sb.ToString());
            }
            if (trackingBlock.Length > 0)
            {
                // Wrapped in HtmlString, so the scripts are written without HTML encoding.
                return new HtmlContentViewComponentResult(new Microsoft.AspNetCore.Html.HtmlString(trackingBlock.ToString()));
            }
            return Content("");
        }
    }
}

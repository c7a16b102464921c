namespace MelveVo.Plugin.Misc.TrackingCodeManager
{
    /// <summary>
    /// If you modify this enum (unique IDs), then update
    /// MelveVo.Plugin.Misc.TrackingCodeManager.Extensions.TypeTagExtensions
    /// </summary>
    public enum TypeTag
    {
        /// <summary>
        /// Custom (coded)
        /// </summary>
        Custom = 0,
        /// <summary>
        /// Facebook Pixel
        /// </summary>
        FacebookPixel = 1,
        /// <summary>
        /// Google Tag Manager
        /// </summary>
        GoogleTagManager = 2,
        /// <summary>
        /// obsolate - GoogleAnalyticsPlus
        /// </summary>
        GoogleAnalytics = 5,
        /// <summary>
        /// obsolate - GoogleUniversalAnalyticsPlus
        /// </summary>
        GoogleUniversalAnalytics = 6,
        /// <summary>
        /// not support yet
        /// </summary>
        GoogleAdwords = 7, 
        /// <summary>
        /// obsolate - Google (new) GoogleDynamicRemarketing
        /// </summary>
        GoogleDynamicRemarketingOld = 8,
        /// <summary>
        /// GoogleDynamicRemarketing NEW
        /// </summary>
        GoogleDynamicRemarketing = 9,
        /// <summary>
        /// Google Ads Tag (formaly Google Adwords)
        /// </summary>
        GoogleAdsTag = 19,
        /// <summary>
        /// Google Ads Conversion Tracking
        /// </summary>
        GoogleAdsConversionTracking = 20,
        /// <summary>
        /// Google Tag Manager Conversion Tracking
        /// </summary>
        GoogleTagManagerConversionTracking = 21,
        /// <summary>
        /// Enhanced Conversions
        /// </summary>
        GoogleAdsEnhancedConversion = 22,

        //////// not supported
        Bizrate = 10,
        /// <summary>
        /// These unsupported tags hold 10–17, which is why the supported tags resume at 19. A new
        /// tag needs a number that no member uses yet.
        /// </summary>
        Flexlinks = 11,
        tradetracker = 12,
        CriteoOneTag = 13,
        Twenga = 14,
        Linkwise = 15,
        Skroutz = 16,
        TwitterPixel = 17,
    }

    /// <summary>
    /// An unset field of this type equals 0, so it defaults to BeforeEndHead. The names mark where
    /// the script is placed in the page: before the closing head tag, right after the opening body
    /// tag, or before the closing body tag.
    /// </summary>
    public enum ScriptPosition
    {
        BeforeEndHead = 0,
        AfterStartBody = 1,
        BeforeEndBody = 2,
    }
}

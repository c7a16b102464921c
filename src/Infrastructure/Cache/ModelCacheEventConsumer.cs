using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Infrastructure.Cache
{
    /// <summary>
    /// Cache keys of the tracking codes; TrackingCodeCacheEventConsumer clears them by their prefix
    /// </summary>
    public static class ModelCacheEventConsumer
    {
        /// <summary>
        /// Prefix shared by every cache key of this plugin, so they can be cleared together. For
        /// example, store 1 gives "MelveVo.TrackingCodeManager.trackingcodes-1-" followed by the
        /// position.
        /// </summary>
        public const string TRACKINGCODE_PATTERN_KEY = "MelveVo.TrackingCodeManager.";

        /// <summary>
        /// {0} : store identifier, {1} : script position
        /// </summary>
        public static CacheKey TRACKINGCODE_STORE_ID_CacheKey => new("MelveVo.TrackingCodeManager.trackingcodes-{0}-{1}", TRACKINGCODE_PATTERN_KEY);
    }
}

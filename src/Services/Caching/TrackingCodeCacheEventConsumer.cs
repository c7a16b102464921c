/*
 * Clears cached tracking-code data whenever a TrackingCode entity changes.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Infrastructure.Cache;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Services.Caching;

/// <summary>
/// Represents the tracking code cache event consumer.
/// </summary>
public class TrackingCodeCacheEventConsumer : CacheEventConsumer<TrackingCode>
{
    protected override async Task ClearCacheAsync(TrackingCode entity)
    {
        // Drops the whole prefix rather than one key, so every cached view that could include the
        // changed code is rebuilt.
        await RemoveByPrefixAsync(ModelCacheEventConsumer.TRACKINGCODE_PATTERN_KEY);
    }
}

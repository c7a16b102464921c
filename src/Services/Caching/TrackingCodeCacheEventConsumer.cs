using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Services.Caching;

/// <summary>
/// Represents the tracking code cache event consumer.
/// </summary>
public class TrackingCodeCacheEventConsumer : CacheEventConsumer<TrackingCode>
{
    protected override async Task ClearCacheAsync(TrackingCode entity)
    {
        await RemoveByPrefixAsync("MelveVo.TrackingCodeManager.");
    }
}

/*
 * Declares storage of tracking codes: a paged list filtered by store, plus lookup, insert, update
 * and delete of one code.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Services;

/// <summary>
/// Represents the tracking code service
/// </summary>
public interface ITrackingCodeService
{
    /// <summary>
    /// With the defaults, one page of size int.MaxValue - 1 is asked for, which in effect holds
    /// every code.
    /// </summary>
    Task<IPagedList<TrackingCode>> GetAllTrackingCodesAsync(int storeId = 0, int pageIndex = 0,
        int pageSize = int.MaxValue - 1, bool showHidden = false);

    Task InsertTrackingCodeAsync(TrackingCode trackingCode);

    Task<TrackingCode> GetTrackingCodeByIdAsync(int trackingCodeId);

    Task UpdateTrackingCodeAsync(TrackingCode trackingCode);

    Task DeleteTrackingCodeAsync(TrackingCode trackingCode);
}

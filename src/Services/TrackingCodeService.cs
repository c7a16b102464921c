using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Services;

/// <summary>
/// Represents the tracking code mapping service
/// </summary>
public class TrackingCodeService : ITrackingCodeService
{
    #region Fields

    private readonly IRepository<TrackingCode> _trackingCodeRepository;

    #endregion

    #region Ctor

    public TrackingCodeService(IRepository<TrackingCode> trackingCodeRepository)
    {
        _trackingCodeRepository = trackingCodeRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets all tracking codes
    /// </summary>
    /// <param name="storeId">Store identifier; pass 0 to load all records</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="showHidden">A value indicating whether to show unpublished tracking codes</param>
    /// <returns>Tracking codes</returns>
    public virtual async Task<IPagedList<TrackingCode>> GetAllTrackingCodesAsync(int storeId = 0, int pageIndex = 0,
        int pageSize = int.MaxValue - 1, bool showHidden = false)
    {
        // getOnlyTotalCount false makes the page carry both its records and the total count.
        return await _trackingCodeRepository.GetAllPagedAsync(query =>
            {
                if (!showHidden) query = query.Where(c => c.Published);

                // A storeId above 0 gives that store's records plus those with StoreId 0, which
                // apply to every store; 0 or a negative id gives the records of all stores.
                if (storeId > 0)
                    query = query.Where(c => c.StoreId == 0 || c.StoreId == storeId);
                
                // Highest DisplayOrder first; Id breaks ties so that successive pages see one
                // fixed order.
                query = query.OrderByDescending(a => a.DisplayOrder).ThenBy(a => a.Id);

                return query;
            }, 
            pageIndex, 
            pageSize,
            getOnlyTotalCount: false);
    }

    /// <summary>
    /// Inserts a tracking code
    /// </summary>
    /// <param name="trackingCode">Tracking code model</param>
    public virtual async Task InsertTrackingCodeAsync(TrackingCode trackingCode)
    {
        if (trackingCode == null)
            throw new ArgumentNullException(nameof(trackingCode));

        await _trackingCodeRepository.InsertAsync(trackingCode);
    }

    /// <summary>
    /// Gets tracking code by identifier
    /// </summary>
    /// <param name="trackingCodeId">Tracking code identifier</param>
    /// <returns>Tracking code</returns>
    public virtual async Task<TrackingCode> GetTrackingCodeByIdAsync(int trackingCodeId)
    {
        // Id 0 gives null without reading the database.
        if (trackingCodeId == 0)
            return null;

        return await _trackingCodeRepository.GetByIdAsync(trackingCodeId, cache => default);
    }

    /// <summary>
    /// Updates the tracking code
    /// </summary>
    /// <param name="trackingCode">Tracking code model</param>
    public virtual async Task UpdateTrackingCodeAsync(TrackingCode trackingCode)
    {
        if (trackingCode == null)
            throw new ArgumentNullException(nameof(trackingCode));

        await _trackingCodeRepository.UpdateAsync(trackingCode);
    }

    /// <summary>
    /// Deletes the tracking code
    /// </summary>
    /// <param name="trackingCode">Tracking code model</param>
    public virtual async Task DeleteTrackingCodeAsync(TrackingCode trackingCode)
    {
        if (trackingCode == null)
            throw new ArgumentNullException(nameof(trackingCode));

        await _trackingCodeRepository.DeleteAsync(trackingCode);
    }

    #endregion
}

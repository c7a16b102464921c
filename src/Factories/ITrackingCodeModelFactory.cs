/*
 * Declares the four steps that build admin models for tracking codes: the search form, one grid
 * page of codes, the form that creates a code from a template, and the edit form of one code.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Factories;

/// <summary>
/// Represents the tracking code model factory.
/// </summary>
public interface ITrackingCodeModelFactory
{
    Task<TrackingCodeSearchModel> PrepareTrackingCodeSearchModelAsync(TrackingCodeSearchModel searchModel);

    Task<TrackingCodeListModel> PrepareTrackingCodeListModelAsync(TrackingCodeSearchModel searchModel);

    Task<AddTrackingCodeModel> PrepareAddTrackingCodeModelAsync(AddTrackingCodeModel model);

    Task<TrackingCodeModel> PrepareTrackingCodeModelAsync(TrackingCodeModel model, TrackingCode trackingCode);
}

using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Models;

/// <summary>
/// Represents the tracking code list model.
/// </summary>
public record TrackingCodeListModel : BasePagedListModel<TrackingCodeModel>
{
}

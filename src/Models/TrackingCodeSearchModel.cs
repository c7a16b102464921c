using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Models;

/// <summary>
/// Represents the tracking code search model.
/// </summary>
public record TrackingCodeSearchModel : BaseSearchModel
{
}

using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Models;

/// <summary>
/// Represents the model of a tracking code created from a template.
/// </summary>
public record AddTrackingCodeModel : BaseNopModel
{
    public string Name { get; set; }
    /// <summary>
    /// The int value of a TypeTag member; it marks the selected tag option.
    /// </summary>
    public int TypeTag { get; set; }
    public string MerchantId { get; set; }
    /// <summary>
    /// 0 selects the "All stores" option.
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// The lists start empty, never null, until the factory fills them.
    /// </summary>
    public IList<SelectListItem> AvailableTypeTags { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();
}

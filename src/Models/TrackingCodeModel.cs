/*
 * Carries one tracking code's editable fields between the admin edit form and the model factory,
 * together with the option lists the form shows. SelectedPageTypeIds holds the chosen page types
 * as integers, ProductKeyId and TransactionKeyId hold ProductKey and TransactionKey values, and
 * StoreId 0 means all stores, matching the options the factory builds.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Models;

/// <summary>
/// Represents a tracking code model (the editable fields of a tracking code).
/// </summary>
public record TrackingCodeModel : BaseNopEntityModel
{
    public string Name { get; set; }
    /// <summary>
    /// Name of the code's type tag, which the factory sets from the entity.
    /// </summary>
    public string TypeTagName { get; set; }
    public int StoreId { get; set; }
    public string MerchantId { get; set; }
    public bool Published { get; set; }
    public string TrackingScriptBeforeEndHead { get; set; }
    public string TrackingScriptAfterStartBody { get; set; }
    public string TrackingScriptBeforeEndBody { get; set; }
    public int DisplayOrder { get; set; }
    public bool HidePrivateData { get; set; }
    public string Controller { get; set; }
    public string Action { get; set; }
    public bool ExcludeTax { get; set; }
    public bool ExcludeShippingFee { get; set; }
    public int ProductKeyId { get; set; }
    public int TransactionKeyId { get; set; }

    public IList<int> SelectedPageTypeIds { get; set; } = new List<int>();
    public IList<SelectListItem> AvailablePageTypes { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableProductKeys { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableTransactionKeys { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();
}

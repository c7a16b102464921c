using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Models;

/// <summary>
/// Represents the settings model of the plugin.
/// </summary>
public record TrackingCodeManagerSettingsModel : BaseNopModel
{
    public bool Enable { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public int EstimateDeliveryDateOffset { get; set; }
    public bool IsRegisted { get; set; }
    public string StoreUrl { get; set; }
}

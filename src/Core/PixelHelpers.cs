/*
 * Declares twelve interfaces that add no members to IPixelHelper, so each names one kind of pixel
 * helper by its type alone, and code holding one of them can rely only on what IPixelHelper itself
 * declares.
 */
namespace MelveVo.Plugin.Misc.TrackingCodeManager.Core
{
    public interface IFacebookPixelHelper : IPixelHelper { }
    public interface ITwitterPixelHelper : IPixelHelper { }
    public interface ILinkwiseHelper : IPixelHelper { }
    public interface IGoogleTagManagerHelper : IPixelHelper { }
    public interface IGoogleDynamicRemarketingOldHelper : IPixelHelper { }
    public interface IGoogleDynamicRemarketingHelper : IPixelHelper { }
    public interface IGoogleAdsTagHelper : IPixelHelper { }
    public interface IGoogleAdsConversionTrackingHelper : IPixelHelper { }
    public interface IGoogleAdsEnhancedConversionHelper : IPixelHelper { }
    public interface IGoogleTagManagerConversionTrackingHelper : IPixelHelper { }
    public interface ICriteoOneTagHelper : IPixelHelper { }
    public interface IDefaultPixelHelper : IPixelHelper { }
}

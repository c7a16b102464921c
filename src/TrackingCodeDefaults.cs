/*
 * Declares two public string constants that other plugin code can reference by name.
 */
using Nop.Core.Caching;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.TrackingCodeManager
{
    public static class TrackingCodeDefaults
    {
        public const string HttpContextID = "trackingcodemanagermodel";
        public const string HttpContextProducts = "trackingcodemanagerproducts";
    }
}

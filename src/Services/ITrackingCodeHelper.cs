/*
 * Declares a helper that Init binds to the request, controller, action and URL helper; it then
 * tells a widget zone's page type and renders a cached code's scripts.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Services
{
    public interface ITrackingCodeHelper
    {
        void Init(HttpContext httpContext, string controllername, string actionname, IUrlHelper urlHelper);

        PageType GetCurrentPageType(string widgetZone);

        Task<string> PrepareTrackingScriptsAsync(TrackingCodeCache tr, PageType pageType);
    }
}

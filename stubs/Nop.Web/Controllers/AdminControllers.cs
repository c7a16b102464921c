// Stand-in for nopCommerce's admin area: the home page with the plug-ins' menu and the plug-in list
// (install / uninstall), and the system warnings page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Menu;
using Nop.Web.Infrastructure;

namespace Nop.Web.Areas.Admin.Controllers
{
    public class HomeController : BaseAdminController
    {
        private readonly PluginService _pluginService;

        public HomeController(PluginService pluginService) => _pluginService = pluginService;

        public async Task<IActionResult> Index()
        {
            var rootNode = new SiteMapNode { SystemName = "Home", Title = "Home", Visible = true };
            foreach (var plugin in _pluginService.GetInstalledPlugins<IAdminMenuPlugin>(HttpContext.RequestServices))
                await plugin.ManageSiteMapAsync(rootNode);
            ViewBag.Plugins = _pluginService.GetPluginDescriptors();
            return View(rootNode);
        }
    }

    public class CommonController : BaseAdminController
    {
        private readonly IEventPublisher _eventPublisher;

        public CommonController(IEventPublisher eventPublisher) => _eventPublisher = eventPublisher;

        public async Task<IActionResult> Warnings()
        {
            var warningEvent = new SystemWarningCreatedEvent();
            await _eventPublisher.PublishAsync(warningEvent);
            return View(warningEvent.SystemWarnings);
        }
    }

    public class PluginController : BaseAdminController
    {
        private readonly PluginService _pluginService;

        public PluginController(PluginService pluginService) => _pluginService = pluginService;

        /// <summary>
        /// Install and Uninstall below act at once and check no permission. nopCommerce's admin
        /// instead checks the plug-in management permission and only marks the plug-in, leaving the
        /// work to the next application restart.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Install(string systemName)
        {
            var descriptor = _pluginService.GetPluginDescriptorBySystemName(systemName);
            if (descriptor is { Installed: false })
                await _pluginService.InstallPluginAsync(descriptor, HttpContext.RequestServices);
            return RedirectToAction("Index", "Home");
        }

        [HttpPost]
        public async Task<IActionResult> Uninstall(string systemName)
        {
            var descriptor = _pluginService.GetPluginDescriptorBySystemName(systemName);
            if (descriptor is { Installed: true })
                await _pluginService.UninstallPluginAsync(descriptor, HttpContext.RequestServices);
            return RedirectToAction("Index", "Home");
        }
    }
}

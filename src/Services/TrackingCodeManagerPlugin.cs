/*
 * Makes the plugin a nopCommerce widget and admin-menu plugin. It lists the widget zones where the
 * "TrackingCode" view component renders, and builds an admin menu branch under a shared "MelveVo"
 * node. It also handles install, uninstall and upgrades. Install and uninstall mirror each other
 * over locale resources, permissions, the settings record and the active-widget list. UpdateAsync
 * moves the stored settings Version through each threshold in ascending order. Apart from
 * IWebHelper, services are resolved from EngineContext when each method runs.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;
using System;
using System.Collections.Generic;
using Nop.Services.Common;
using Nop.Core;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using Nop.Services.Security;
using MelveVo.Plugin.Misc.TrackingCodeManager.Security;
using MelveVo.Plugin.Misc.TrackingCodeManager.Extensions;

namespace MelveVo.Plugin.Misc.TrackingCodeManager
{
    /// <summary>
    /// Represents the TrackingCodeManager plugin implementation
    /// </summary>
    public class TrackingCodeManagerPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin, IAdminMenuPlugin
    {
        #region Fields
        /// <summary>
        /// Supplies the store location that prefixes the configuration page URL.
        /// </summary>
        private readonly IWebHelper _webHelper;

        #endregion

        public TrackingCodeManagerPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }
        /// <summary>
        /// The store location is used as-is as the prefix, so the relative path here begins without
        /// a slash.
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/TrackingCodeSettings/Configure";
        }
        /// <summary>
        /// Eight zone names are returned: three page-level zones plus five one-page-checkout zones.
        /// A new list is built on each call.
        /// </summary>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            return Task.FromResult<IList<string>>(new List<string> { "head_html_tag", "body_end_html_tag_before", "body_start_html_tag_after",
                "op_checkout_shipping_address_bottom","op_checkout_shipping_method_bottom","op_checkout_payment_method_bottom",
                "op_checkout_payment_info_bottom","op_checkout_confirm_bottom"
            });
        }
        /// <summary>
        /// The zone argument does not affect the result. Every zone renders the same component, so
        /// any per-zone behaviour has to be decided inside that component.
        /// </summary>
        public string GetWidgetViewComponentName(string widgetZone)
        {
            return "TrackingCode";
        }

        /// <summary>
        /// Keeps the plugin out of the admin widget list. InstallAsync puts its system name into
        /// WidgetSettings directly instead.
        /// </summary>
        public bool HideInWidgetList => true;
        /// <summary>
        /// Adds nothing to the menu unless the current user has the tracking-code permission. When
        /// the permission is missing, the tree is left untouched.
        /// </summary>
        public async Task ManageSiteMapAsync(SiteMapNode rootNode)
        {
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();

            if (!await permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return;
            }
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // The parent node is found by SystemName, so other plugins using the same name share
            // one "MelveVo" branch. It is created only when absent.
            var companyNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "MelveVo");
            if (companyNode == null)
            {
                companyNode = new SiteMapNode()
                {
                    Title = "MelveVo",
                    ControllerName = "",
                    ActionName = "",
                    Visible = true,
                    RouteValues = new RouteValueDictionary { { "area", null } },
                    SystemName = "MelveVo",
                    IconClass = "fas fa-cube"
                };
                rootNode.ChildNodes.Add(companyNode);
            }

            var pluginNode = new SiteMapNode()
            {
                Title = await localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.Menu.Name"),
                ControllerName = "",
                ActionName = "",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.TrackingCodeManager",
                IconClass = "far fa-dot-circle",
            };

            companyNode.ChildNodes.Add(pluginNode);
            // After the new child is added, the list is replaced with a copy ordered by localized
            // title, so siblings from several plugins stay alphabetical.
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

            // List
            var listNode = new SiteMapNode()
            {
                Title = await localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.Menu.List"),
                ControllerName = "",
                ActionName = "",
                Url = "~/Admin/TrackingCodeAdmin/List",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "MelveVo.TrackingCodeManager.List",
                IconClass = "far fa-circle",
            };
            // The leaf nodes navigate by Url, with empty controller and action names.
            pluginNode.ChildNodes.Add(listNode);

            var configureNode = new SiteMapNode()
            {
                Title = await localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.Menu.Configure"),
                ControllerName = "",
                ActionName = "",
                Url = "~/Admin/TrackingCodeSettings/Configure",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "MelveVo.TrackingCodeManager.Configure",
                IconClass = "far fa-circle",
            };
            pluginNode.ChildNodes.Add(configureNode);
        
        }
        /// <summary>
        /// Order: locale resources, permissions, the default settings record, widget activation,
        /// and then the base install.
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            //install permissions
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            await permissionService.InstallPermissionsAsync(new TrackingCodeManagerPermissionProvider());

            //settings
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // Version starts at 207, the highest threshold in UpdateAsync. This means a fresh
            // install skips both upgrade blocks later on.
            await settingService.SaveSettingAsync(new TrackingCodeManagerSettings
            {
                Enable = true,
                SerialNumber = "",
                showDebugInfo = false,
                Version = 207
            });
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // The membership check avoids a duplicate entry and an extra save if the name is
            // already active.
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }
            await base.InstallAsync();
        }
        /// <summary>
        /// Undoes InstallAsync step by step: resources by plugin name, permissions, the settings
        /// record, and then widget activation.
        /// </summary>
        public override async Task UninstallAsync()
        {
            //localization
            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Misc.TrackingCodeManager");

            //uninstall permissions
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            await permissionService.UninstallPermissionsAsync(new TrackingCodeManagerPermissionProvider());

            //settings
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            await settingService.DeleteSettingAsync<TrackingCodeManagerSettings>();

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // Settings are saved only when the name was actually present and removed.
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName) )
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await settingService.SaveSettingAsync(widgetSettings);
            }

            await base.UninstallAsync();
        }
        /// <summary>
        /// Upgrade steps are chosen by the Version stored in the settings. For example, a stored
        /// 100 runs both blocks: it becomes 112 with permissions installed, then 207 with locale
        /// resources updated. A stored 150 runs only the second block.
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var trackingCodeManagerSettings = EngineContext.Current.Resolve<TrackingCodeManagerSettings>();
            if (trackingCodeManagerSettings.Version < 112)
            {
                trackingCodeManagerSettings.Version = 112;
                await settingService.SaveSettingAsync(trackingCodeManagerSettings);

                //install permissions
                var permissionService = EngineContext.Current.Resolve<IPermissionService>();
                await permissionService.InstallPermissionsAsync(new TrackingCodeManagerPermissionProvider());
            }
            // The check uses the value the first block may just have set, so both steps can run in
            // a single call.
            if (trackingCodeManagerSettings.Version < 207)
            {
                trackingCodeManagerSettings.Version = 207;
                await settingService.SaveSettingAsync(trackingCodeManagerSettings);
                await InstallLocaleResources.UpdateAsync();
            }
        }
    }
}

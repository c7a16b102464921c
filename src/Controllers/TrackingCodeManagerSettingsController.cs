/*
 * Admin-area controller for the plugin's settings page and its maintenance actions. Each action
 * first checks the AccessManageTrackingCodes permission. Configure GET maps the stored settings to
 * a model, adds registration details from _vsn and may raise a notification. Configure POST writes
 * the model back, saves it, removes cached tracking-code entries by prefix, refreshes registration
 * and then reuses the GET action to redraw the page. The remaining actions clear or download the
 * FNSLogger log file, create sample tracking codes from template .js files, or delete every
 * tracking code returned by the service.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Services.Configuration;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using MelveVo.Plugin.Misc.TrackingCodeManager.Security;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using Nop.Core.Infrastructure;
using System.Collections.Generic;
using System.Text;
using MelveVo.Plugin.Misc.TrackingCodeManager.Extensions;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Controllers
{
    /// <summary>
    /// Admin authorization applies to the whole controller, and every action still checks the
    /// plugin-specific permission on top of it.
    /// </summary>
    [AuthorizeAdmin]
    [Area("Admin")]
    public class TrackingCodeSettingsController : BasePluginController
    {
        private readonly ISettingService _settingService;
        private readonly ITrackingCodeService _trackingCodeService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IStaticCacheManager _cacheManager;
        private readonly INopFileProvider _nopFileProvider;
        /// <summary>
        /// Created directly in the constructor rather than injected. It supplies IsRegisted,
        /// IsExpired and StoreUrl, and RefreshRegisterAsync.
        /// </summary>
        private readonly TestDataPlugin _vsn;
        private readonly FNSLogger _fnsLogger;

        public TrackingCodeSettingsController(ISettingService settingService,
            ITrackingCodeService trackingCodeService,
            IPermissionService permissionService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IStaticCacheManager cacheManager,
            INopFileProvider nopFileProvider)
        {
            _settingService = settingService;
            _trackingCodeService = trackingCodeService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _cacheManager = cacheManager;
            _nopFileProvider = nopFileProvider;

            _vsn = new TestDataPlugin();
            // Created with false, unlike the view component, which passes the showDebugInfo
            // setting. Here it is used only to clear and read the log file.
            _fnsLogger = new FNSLogger(false);
        }

        #region Utilities

        /// <summary>
        /// Example: "Configure" maps to ".../Views/TrackingCodeSettings/Configure.cshtml" under the
        /// plugin folder.
        /// </summary>
        private string GetViewName(string viewname)
        {
            return $"~/Plugins/MelveVo.TrackingCodeManager/Views/TrackingCodeSettings/{viewname}.cshtml";
        }

        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        /// <summary>
        /// Expiry is checked first, so at most one error is shown, and the expired message wins
        /// even when the plugin is also unregistered.
        /// </summary>
        private async Task NotifyAboutLicenceAsync()
        {
            if (_vsn.IsExpired)
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.IsExpired"));
            }
            else if (!_vsn.IsRegisted)
            {
                ErrorNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.IsNoRegisted"));
            }
        }

        #endregion

        #region Methods

        [HttpGet]
        public async Task<IActionResult> Configure()
        {
            //check user permissions
            if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return AccessDeniedView();
            }

            // Locale resources are updated on every GET of the settings page, before the settings
            // are loaded.
            await InstallLocaleResources.UpdateAsync();

            var trackingCodeManagerSettings = await _settingService.LoadSettingAsync<TrackingCodeManagerSettings>();
            var model = trackingCodeManagerSettings.ToSettingsModel<TrackingCodeManagerSettingsModel>();

            // These two fields do not come from settings, so they are set after the mapping.
            model.IsRegisted = _vsn.IsRegisted;
            model.StoreUrl = _vsn.StoreUrl;

            await NotifyAboutLicenceAsync();
            return View(GetViewName("Configure"), model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(TrackingCodeManagerSettingsModel model)
        {
            //check user permissions
            if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return AccessDeniedView();
            }

            if (!ModelState.IsValid)
            {
                // An invalid model falls back to the GET action, which checks permission again and
                // reloads the stored settings.
                return await Configure();
            }

            TrackingCodeManagerSettings trackingCodeManagerSettings = await _settingService.LoadSettingAsync<TrackingCodeManagerSettings>();
            // The model is mapped onto the settings object that was just loaded and passed in, and
            // the result is what gets saved.
            TrackingCodeManagerSettings newTrackingCodeManagerSettings = model.ToSettings<TrackingCodeManagerSettings,TrackingCodeManagerSettingsModel>(trackingCodeManagerSettings);
            await _settingService.SaveSettingAsync(newTrackingCodeManagerSettings);
            // Runs after the save, so entries removed here are rebuilt by the view component from
            // current data.
            await _cacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.TRACKINGCODE_PATTERN_KEY);
            await _vsn.RefreshRegisterAsync();

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Configuration.Updated"));

            // Reuses the GET action to redraw the page. A registration notice added after the
            // refresh appears alongside the success message.
            return await Configure();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public async Task<IActionResult> ClearLogFile()
        {
            //check user permissions
            if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return AccessDeniedView();
            }

            // The log is cleared synchronously, then the browser is sent back to the settings
            // page.
            _fnsLogger.ClearLogFile();
            return RedirectToAction("Configure", "TrackingCodeSettings", new { area = AreaNames.Admin });
        }

        /// <summary>
        /// No HTTP method attribute, so a GET request reaches it. Null bytes lead back to the
        /// settings page instead of a download, and the download name is the log path's file name.
        /// </summary>
        public async Task<IActionResult> GetLogFile()
        {
            //check user permissions
            if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return AccessDeniedView();
            }

            byte[] fileBytes = await _fnsLogger.ReadAllBytesAsync();
            if (fileBytes != null)
            {
                return File(fileBytes, "application/octet-stream", Path.GetFileName(_fnsLogger.GetLogFilePath()));
            }

            return RedirectToAction("Configure", "TrackingCodeSettings", new { area = AreaNames.Admin });
        }

        public async Task<IActionResult> CreateSampleData()
        {
            //check user permissions
            if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return AccessDeniedView();
            }

            // Each type needs "Templates/{typeTag}.js" under the plugin folder, for example
            // FacebookPixel.js. Types whose file is missing are skipped without a message.
            var typeTags = new List<TypeTag>
            {
                TypeTag.FacebookPixel,
                TypeTag.GoogleDynamicRemarketing,
                TypeTag.GoogleTagManager,
                TypeTag.GoogleAnalytics,
            };

            foreach (var typeTag in typeTags)
            {
                string path = _nopFileProvider.MapPath($"~/Plugins/MelveVo.TrackingCodeManager/Templates/{typeTag}.js");
                if (_nopFileProvider.FileExists(path))
                {
                    string name = _nopFileProvider.GetFileNameWithoutExtension(path);
                    string trackingScript = _nopFileProvider.ReadAllText(path, Encoding.UTF8);
                    // Samples are created unpublished for the current store, with a fixed
                    // MerchantId and IncludeInPages taken from GetSupportedPages for the type tag.
                    var trackingCode = new TrackingCode()
                    {
                        MerchantId = "00000000",
                        TypeTag = typeTag,
                        Name = name,
                        Published = false,
                        DisplayOrder = 0,
                        TransactionKey = TransactionKey.OrderId,
                        ProductKey = ProductKey.Id,
                        StoreId = (await _storeContext.GetCurrentStoreAsync()).Id,
                        IncludeInPages = typeTag.GetSupportedPages()
                    };
                    // All four types put the main template in BeforeEndHead and replace the
                    // file-based name with a fixed display name. Google Tag Manager also loads an
                    // optional "{typeTag}NoScript.js" into AfterStartBody and sets its own
                    // MerchantId.
                    switch (typeTag)
                    {
                        case TypeTag.GoogleTagManager:
                            trackingCode.TrackingScriptBeforeEndHead = trackingScript;
                            trackingCode.MerchantId = "GTM-XXXX";
                            trackingCode.Name = "Google Tag Manager";

                            string noScriptPath = _nopFileProvider.MapPath($"~/Plugins/MelveVo.TrackingCodeManager/Templates/{typeTag}NoScript.js");
                            if (_nopFileProvider.FileExists(noScriptPath))
                            {
                                string afterStartBody = _nopFileProvider.ReadAllText(noScriptPath, Encoding.UTF8);
                                trackingCode.TrackingScriptAfterStartBody = afterStartBody;
                            }
                            break;
                        case TypeTag.FacebookPixel:
                            trackingCode.TrackingScriptBeforeEndHead = trackingScript;
                            trackingCode.Name = "Facebook Pixel";
                            break;
                        case TypeTag.GoogleDynamicRemarketing:
                            trackingCode.TrackingScriptBeforeEndHead = trackingScript;
                            trackingCode.Name = "Google Dynamic Remarketing";
                            break;
                        case TypeTag.GoogleAnalytics:
                            trackingCode.TrackingScriptBeforeEndHead = trackingScript;
                            trackingCode.Name = "Google Analytics";
                            break;
                    }

                    await _trackingCodeService.InsertTrackingCodeAsync(trackingCode);
                }
            }

            return RedirectToAction("List", "TrackingCodeAdmin", new { area = AreaNames.Admin });
        }

        [HttpPost, ValidateAntiForgeryToken]
        public async Task<IActionResult> ClearData()
        {
            //check user permissions
            if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            {
                return AccessDeniedView();
            }

            // Arguments follow the view component's order: store id 0, page 0, a page size of
            // Int32.MaxValue - 1 and showHidden true. Codes are deleted one call at a time.
            var trackingCodes = await _trackingCodeService.GetAllTrackingCodesAsync(0, 0, Int32.MaxValue - 1, true);
            foreach (var trackingCode in trackingCodes)
            {
                await _trackingCodeService.DeleteTrackingCodeAsync(trackingCode);
            }
            return RedirectToAction("List", "TrackingCodeAdmin", new { area = AreaNames.Admin });
        }

        #endregion
    }
}

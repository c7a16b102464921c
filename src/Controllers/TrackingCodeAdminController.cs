/*
 * An admin controller that lets users holding the manage-tracking-codes permission list, create,
 * edit and delete tracking code records. Each action first checks that permission through
 * IPermissionService. It then uses ITrackingCodeService for storage and ITrackingCodeModelFactory
 * for view models, and ends with a localized notification, an activity-log entry and a redirect or
 * view. Creation reads a JavaScript template file chosen by the type tag, places it into one of
 * the head or body script slots of a new unpublished record, and then sends the user to Edit. The
 * debug flag from the plugin settings is read once in the constructor and decides whether
 * LogMessageAsync writes anything.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Extensions;
using MelveVo.Plugin.Misc.TrackingCodeManager.Factories;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
using MelveVo.Plugin.Misc.TrackingCodeManager.Models;
using MelveVo.Plugin.Misc.TrackingCodeManager.Security;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Controllers;

public class TrackingCodeAdminController : BaseAdminController
{
    #region Fields

    private readonly ITrackingCodeModelFactory _trackingCodeModelFactory;
    private readonly TrackingCodeManagerSettings _trackingCodeManagerSettings;
    private readonly ITrackingCodeService _trackingCodeService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ICustomerActivityService _customerActivityService;
    private readonly IPermissionService _permissionService;
    private readonly INopFileProvider _nopFileProvider;
    /// <summary>
    /// Created in the constructor rather than injected; its IsExpired and IsRegisted flags drive
    /// NotifyAboutLicenceAsync.
    /// </summary>
    private readonly TestDataPlugin _vsn;

    /// <summary>
    /// Copied once from the settings in the constructor, so later changes to the settings object do
    /// not reach this field.
    /// </summary>
    private bool showDebugInfo;
    /// <summary>
    /// Built with the same debug flag as showDebugInfo.
    /// </summary>
    private readonly FNSLogger _fnsLogger;

    #endregion Fields

    #region Ctor

    /// <summary>
    /// Stores the injected services and builds the two helpers that are not injected, _vsn and
    /// _fnsLogger, handing the logger the debug flag read from the settings.
    /// </summary>
    public TrackingCodeAdminController(ITrackingCodeModelFactory trackingCodeModelFactory,
        TrackingCodeManagerSettings trackingCodeManagerSettings,
        ITrackingCodeService trackingCodeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ICustomerActivityService customerActivityService,
        IPermissionService permissionService,
        INopFileProvider nopFileProvider)
    {
        _trackingCodeModelFactory = trackingCodeModelFactory;
        _trackingCodeManagerSettings = trackingCodeManagerSettings;
        _trackingCodeService = trackingCodeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _customerActivityService = customerActivityService;
        _permissionService = permissionService;
        _nopFileProvider = nopFileProvider;
        _vsn = new TestDataPlugin();
        showDebugInfo = _trackingCodeManagerSettings.showDebugInfo;
        _fnsLogger = new FNSLogger(showDebugInfo);
    }

    #endregion

    #region Common Methods

    /// <summary>
    /// Writes only when debug info is enabled, so callers can log without checking the flag
    /// themselves.
    /// </summary>
    private async Task LogMessageAsync(string message)
    {
        if (showDebugInfo)
        {
            await _fnsLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Builds an application-relative view path inside the plugin folder, e.g. "List" becomes
    /// ~/Plugins/MelveVo.TrackingCodeManager/Views/TrackingCodeAdmin/List.cshtml; a full path lets
    /// View() find the view outside the default location lookup.
    /// </summary>
    private string GetViewName(string viewname)
    {
        return "~/Plugins/MelveVo.TrackingCodeManager/Views/TrackingCodeAdmin/" + viewname + ".cshtml";
    }

    /// <summary>
    /// Thin wrapper over the notification service; encode defaults to true, so the message is
    /// HTML-encoded before display.
    /// </summary>
    private void ErrorNotification(string message, bool encode = true)
    {
        _notificationService.ErrorNotification(message, encode);
    }

    /// <summary>
    /// Same wrapper as ErrorNotification, with the same encode default, for success messages.
    /// </summary>
    private void SuccessNotification(string message, bool encode = true)
    {
        _notificationService.SuccessNotification(message, encode);
    }

    /// <summary>
    /// Adds at most one error notification. An expired state is reported instead of a
    /// not-registered state, nothing is shown when neither applies, and the calling action is never
    /// blocked.
    /// </summary>
    private async Task NotifyAboutLicenceAsync()
    {
        if (_vsn.IsExpired)
        {
            ErrorNotification(
                await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.IsExpired"));
        }
        else if (!_vsn.IsRegisted)
        {
            ErrorNotification(
                await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.IsNoRegisted"));
        }
    }

    #endregion

    #region Methods

    public async Task<IActionResult> List()
    {
        // This is a full-page request, so a denial returns the access-denied view.
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return AccessDeniedView();

        var model = await _trackingCodeModelFactory.PrepareTrackingCodeSearchModelAsync(new TrackingCodeSearchModel());
        // The notification is queued before the view is returned, so it appears on this page.
        await NotifyAboutLicenceAsync();
        return View(GetViewName("List"), model);
    }

    /// <summary>
    /// Called by the data-table grid. It returns JSON, and on denial it returns the
    /// DataTables-shaped JSON response rather than a view so the grid can handle it.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> List(TrackingCodeSearchModel searchModel)
    {
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return await AccessDeniedDataTablesJson();

        var trackingCodes = await _trackingCodeModelFactory.PrepareTrackingCodeListModelAsync(searchModel);

        return Json(trackingCodes);
    }

    public async Task<IActionResult> Create()
    {
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return AccessDeniedView();

        // Passing null asks the factory for a fresh add model.
        var model = await _trackingCodeModelFactory.PrepareAddTrackingCodeModelAsync(null);
        return View(GetViewName("CreateFromTemplate"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    public async Task<IActionResult> Create(AddTrackingCodeModel model)
    {
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return AccessDeniedView();

        // Casts the posted integer to the enum. The name of the resulting value is used both to
        // find the template file and, together with the value, to pick the switch branch below.
        TypeTag typeTag = (TypeTag)model.TypeTag;
        string generateTemplateCode = "";
        // Only positive tag values load a template; for zero or less no file is read and the
        // script stays the empty string set above.
        if (model.TypeTag > 0)
        {
            // For example, TypeTag.FacebookPixel maps to
            // ~/Plugins/MelveVo.TrackingCodeManager/Templates/FacebookPixel.js, which is then
            // resolved to a physical path.
            var fileTemplate = _nopFileProvider.MapPath(string.Format("~/Plugins/MelveVo.TrackingCodeManager/Templates/{0}.js", typeTag.ToString()));
            if (!_nopFileProvider.FileExists(fileTemplate))
            {
                // The empty key makes this a form-level message. It also makes ModelState invalid,
                // so the form is shown again below instead of a record being saved with an empty
                // script.
                ModelState.AddModelError("", string.Format("Can't read template from the file '{0}.js'.", typeTag.ToString()));
            }
            else
            {
                generateTemplateCode = _nopFileProvider.ReadAllText(fileTemplate, Encoding.UTF8);
            }
        }

        if (ModelState.IsValid)
        {

            // New records start unpublished with display order 0, and their page list comes from
            // the default pages the type tag supplies.
            var trackingCode = new TrackingCode
            {
                TypeTag = typeTag,
                Name = model.Name,
                MerchantId = model.MerchantId,
                StoreId = model.StoreId,
                IncludeInPages = typeTag.GetSupportedPages(),
                DisplayOrder = 0,
                Published = false
            };

            // Each named branch puts the template into the slot its script belongs to and, when
            // the posted Name is blank, supplies a default name; a name entered on the form is
            // kept.
            switch (typeTag)
            {
                case TypeTag.GoogleTagManager:
                    {
                        // Google Tag Manager is the only type here with a second template. The
                        // head script comes from the main file, and the part placed after the body
                        // opens comes from GoogleTagManagerNoScript.js.
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        // In this branch, a blank merchant id is replaced by the literal GTM-XXXX.
                        if (string.IsNullOrWhiteSpace(trackingCode.MerchantId))
                        {
                            trackingCode.MerchantId = "GTM-XXXX";
                        }
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Tag Manager";
                        }
                        var fileTemplateNoScript = _nopFileProvider.MapPath(string.Format("~/Plugins/MelveVo.TrackingCodeManager/Templates/{0}NoScript.js", TypeTag.GoogleTagManager.ToString()));
                        // The second file is optional: if it is missing, the after-body slot is
                        // left unset and no model error is raised.
                        if (_nopFileProvider.FileExists(fileTemplateNoScript))
                        {
                            var noScript = _nopFileProvider.ReadAllText(fileTemplateNoScript, Encoding.UTF8);
                            trackingCode.TrackingScriptAfterStartBody = noScript;
                        }
                        break;
                    }
                case TypeTag.GoogleDynamicRemarketingOld:
                    {
                        // Unlike the GoogleDynamicRemarketing branch, this one places the template
                        // right after the opening body tag instead of in the head.
                        trackingCode.TrackingScriptAfterStartBody = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Dynamic Remarketing (Old)";
                        }
                        break;
                    }
                case TypeTag.GoogleDynamicRemarketing:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Dynamic Remarketing";
                        }
                        break;
                    }
                case TypeTag.GoogleAdsTag:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Ads tag";
                        }
                        break;
                    }
                case TypeTag.GoogleAdsConversionTracking:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Adwords Conversion Tracking";
                        }
                        break;
                    }
                case TypeTag.GoogleAdsEnhancedConversion:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Adwords Enhanced Conversion";
                        }
                        break;
                    }
                case TypeTag.GoogleTagManagerConversionTracking:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Tag Manager Conversion Tracking";
                        }
                        break;
                    }
                case TypeTag.FacebookPixel:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Facebook Pixel";
                        }
                        break;
                    }
                case TypeTag.TwitterPixel:
                    {
                        // This template goes before the closing body tag rather than in the head.
                        trackingCode.TrackingScriptBeforeEndBody = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Twitter Pixel";
                        }
                        break;
                    }
                case TypeTag.GoogleAnalytics:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Analytics";
                        }
                        break;
                    }
                case TypeTag.GoogleUniversalAnalytics:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Google Universal Analytics";
                        }
                        break;
                    }
                case TypeTag.CriteoOneTag:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Criteo OneTag";
                        }
                        break;
                    }
                case TypeTag.Twenga:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        // Besides the head template, this tag gets the literal token
                        // %TEMPLATE_DYNAMIC_CODE% as its before-end-body script.
                        trackingCode.TrackingScriptBeforeEndBody = "%TEMPLATE_DYNAMIC_CODE%";
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Twenga";
                        }
                        break;
                    }
                case TypeTag.Linkwise:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Linkwise";
                        }
                        break;
                    }
                case TypeTag.Skroutz:
                    {
                        trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                        if (string.IsNullOrWhiteSpace(trackingCode.Name))
                        {
                            trackingCode.Name = "Skroutz";
                        }
                        break;
                    }
                default:
                    // Any other tag still gets its template, if one was read, in the head slot,
                    // but keeps whatever name was posted.
                    trackingCode.TrackingScriptBeforeEndHead = generateTemplateCode;
                    break;
            }

            // The insert runs before the activity log and the redirect, both of which read
            // trackingCode.Id afterwards.
            await _trackingCodeService.InsertTrackingCodeAsync(trackingCode);
            //activity log
            await _customerActivityService.InsertActivityAsync("MelveVo.TrackingCodeManager.Add",
                string.Format(
                    await _localizationService.GetResourceAsync(
                        "Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.ActivityLog.Add"),
                    trackingCode.Id), trackingCode);

            SuccessNotification(
                await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.Added"));

            // Redirects to Edit for the new record, where the script, pages and remaining fields
            // can be changed.
            return RedirectToAction("Edit", new { id = trackingCode.Id });
        }

        // Reached only when ModelState is invalid, including when the template file is missing.
        // The factory refills the posted model so the entered values are shown again.
        model = await _trackingCodeModelFactory.PrepareAddTrackingCodeModelAsync(model);
        return View(GetViewName("CreateFromTemplate"), model);
    }

    public async Task<IActionResult> Edit(int id)
    {
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return AccessDeniedView();
        var trackingCode = await _trackingCodeService.GetTrackingCodeByIdAsync(id);
        // An unknown id redirects to the list instead of showing an error page.
        if (trackingCode == null)
        {
            return RedirectToAction("List");
        }

        // A null model means the factory builds the model from the entity alone.
        var model = await _trackingCodeModelFactory.PrepareTrackingCodeModelAsync(null, trackingCode);
        return View(GetViewName("Edit"), model);
    }

    /// <summary>
    /// The attribute sets continueEditing to true when the form was posted with the save-continue
    /// button; the flag then chooses between staying on Edit and returning to List.
    /// </summary>
    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    public async Task<IActionResult> Edit(TrackingCodeModel model, bool continueEditing)
    {
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return AccessDeniedView();
        // The stored entity is loaded first, and the posted values are mapped onto this loaded
        // instance rather than onto a new one.
        var trackingCode = await _trackingCodeService.GetTrackingCodeByIdAsync(model.Id);
        if (trackingCode == null)
        {
            return RedirectToAction("List");
        }

        if (ModelState.IsValid)
        {
            if (showDebugInfo)
            {
                // Logs only the number of selected page types, with a null selection counted as 0.
                await LogMessageAsync($"model.SelectedPageTypeIds={model.SelectedPageTypeIds?.Count() ?? 0}");
            }
            trackingCode = model.ToEntity(trackingCode);
            if (model.SelectedPageTypeIds != null)
            {
                // Selected page type ids are stored as a comma-separated string, e.g. ids 1, 3 and
                // 7 become "1,3,7"; a null selection stores an empty string, which clears the
                // list.
                trackingCode.IncludeInPages = string.Join(",", model.SelectedPageTypeIds);
            }
            else
            {
                trackingCode.IncludeInPages = "";
            }

            // For the tags listed here, the selection just stored is discarded and replaced with
            // the tag's supported pages. Only the other tags, such as GoogleAdsConversionTracking,
            // keep what the admin selected, so editing this list changes which types honour the
            // page selection on save.
            switch (trackingCode.TypeTag)
            {
                case TypeTag.FacebookPixel:
                case TypeTag.GoogleTagManager:
                case TypeTag.GoogleAnalytics:
                case TypeTag.GoogleUniversalAnalytics:
                case TypeTag.GoogleDynamicRemarketingOld:
                case TypeTag.GoogleDynamicRemarketing:
                case TypeTag.CriteoOneTag:
                case TypeTag.Twenga:
                case TypeTag.Linkwise:
                case TypeTag.Skroutz:
                case TypeTag.TwitterPixel:
                case TypeTag.GoogleAdsTag:
                    {
                        trackingCode.IncludeInPages = trackingCode.TypeTag.GetSupportedPages();
                        break;
                    }
                default:
                    break;
            }

            // The update is saved before logging, and the activity message uses the Id of the same
            // instance.
            await _trackingCodeService.UpdateTrackingCodeAsync(trackingCode);
            //activity log
            await _customerActivityService.InsertActivityAsync("MelveVo.TrackingCodeManager.Edit",
                string.Format(
                    await _localizationService.GetResourceAsync(
                        "Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.ActivityLog.Edit"),
                    trackingCode.Id), trackingCode);

            SuccessNotification(
                await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.Updated"));

            // Either way the browser is redirected, so refreshing the resulting page does not post
            // the form again.
            return continueEditing ? RedirectToAction("Edit", new { id = trackingCode.Id }) : RedirectToAction("List");
        }

        // Invalid input redisplays Edit with the posted values. The entity passed alongside was
        // reloaded from storage and has not been modified on this path.
        model = await _trackingCodeModelFactory.PrepareTrackingCodeModelAsync(model, trackingCode);
        return View(GetViewName("Edit"), model);
    }

    /// <summary>
    /// Only POST is accepted, so a plain link or GET request cannot delete a record.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        if (!await _permissionService.AuthorizeAsync(TrackingCodeManagerPermissionProvider.AccessManageTrackingCodes))
            return AccessDeniedView();
        var trackingCode = await _trackingCodeService.GetTrackingCodeByIdAsync(id);
        if (trackingCode == null)
        {
            // A missing record is treated like a finished delete and simply returns to the list,
            // with no notification.
            return RedirectToAction("List");
        }

        // The entity object stays in memory after deletion, so its Id can still be used in the
        // activity-log message below.
        await _trackingCodeService.DeleteTrackingCodeAsync(trackingCode);

        //activity log
        await _customerActivityService.InsertActivityAsync("MelveVo.TrackingCodeManager.Delete",
            string.Format(
                await _localizationService.GetResourceAsync(
                    "Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.ActivityLog.Delete"),
                trackingCode.Id), trackingCode);

        SuccessNotification(
            await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Misc.TrackingCodeManager.TrackingCode.Deleted"));

        // Returns to the list in every case where the permission check passes.
        return RedirectToAction("List");
    }

    #endregion

}

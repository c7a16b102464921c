/*
 * Adds a warning to the admin system-warnings list when a fresh TestDataPlugin instance reports
 * IsExpired or, failing that, not IsRegisted. Only one message is chosen, with expiry taking
 * precedence, and it is read from localized resources. The event's SystemWarnings collection is
 * the only state changed, and nothing is added when neither case holds.
 */
using System;
using System.Threading.Tasks;
using Nop.Core;
using MelveVo.Plugin.Misc.TrackingCodeManager;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Menu;
using MelveVo.Plugin.Misc.TrackingCodeManager.Logger;
namespace MelveVo.Plugin.Misc.TrackingCodeManager
{
    /// <summary>
    /// Represents an event consumer to display a error message if the plugin is not configured or expired date
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly ILocalizationService _localizationService;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService) 
        { 
            _localizationService = localizationService;
        }
        #endregion
        #region Methods

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var messageError = "";
            // A new instance is created on every event, so the status is read each time warnings
            // are built rather than kept in this consumer.
            TestDataPlugin testDataPlugin = new TestDataPlugin();
            if (testDataPlugin.IsExpired)
            {
                messageError = await _localizationService.GetResourceAsync($"Admin.MelveVo.Plugin.Misc.TrackingCodeManager.IsExpired");
            }
            else if (!testDataPlugin.IsRegisted)
            {
                messageError = await _localizationService.GetResourceAsync($"Admin.MelveVo.Plugin.Misc.TrackingCodeManager.IsNoRegisted");
            }
            // This also catches a resource lookup that comes back empty, so an empty warning is
            // never added.
            if (string.IsNullOrEmpty(messageError))
                return;
            //display a warning message
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.Warning,
                Text = PluginLog.SystemName + ". " + messageError,
                DontEncode = true
            });
        }

        #endregion
    }
}

// Stand-in for the plugin's licence check (the licence server). No key or algorithm for it is known, so it always
// refuses: IsRegisted is false whatever the serial number holds. No setting, date or test makes it pass.
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Logger
{
    /// <summary>
    /// Licence state of the plugin for the current store
    /// </summary>
    public class TestDataPlugin
    {
        public TestDataPlugin()
        {
            StoreUrl = EngineContext.Current.Resolve<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? "";
        }

        public string SerialNumber { get; private set; }

        public string StoreUrl { get; }

        public bool IsExpired => false;

        public bool IsRegisted => false;

        /// <summary>
        /// Reads the serial number again; the licence server stand-in still refuses it
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            SerialNumber = (await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<TrackingCodeManagerSettings>()).SerialNumber;
        }
    }
}

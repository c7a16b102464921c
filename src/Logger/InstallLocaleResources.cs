/*
 * Keeps the plugin's English admin texts as key-text pairs, each key made of one shared prefix and
 * a dotted path, and writes them to or removes them from the store's locale resources through
 * nopCommerce's localization service. Install and update push the same set with the add-or-update
 * call, so repeating either leaves each key with the text given here. Removal goes by key prefix
 * rather than by this list, so it also drops keys under that prefix that the list no longer holds.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Logger
{
    /// <summary>
    /// Locale resources of the plugin (English)
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Ends with a dot. With the uninstall prefix built the same way, only this plugin's keys
        /// match, and not those of a plugin whose name merely starts alike.
        /// </summary>
        private const string PREFIX = "Admin.MelveVo.Plugin.Misc.TrackingCodeManager.";

        /// <summary>
        /// This is an expression body, so every access builds a fresh dictionary and no caller can
        /// change what the next caller gets. The ActivityLog texts hold a {0} placeholder that
        /// stays literal unless the text passes through string.Format or FormatWith with the
        /// tracking code's id.
        /// </summary>
        private static Dictionary<string, string> Resources => new()
        {
            [PREFIX + "IsExpired"] = "The licence of the plugin has expired.",
            [PREFIX + "IsNoRegisted"] = "The plugin is not registered. Enter the serial number of this store's licence on the plugin's settings page.",
            [PREFIX + "Menu.Name"] = "Tracking Code Manager",
            [PREFIX + "Menu.List"] = "List",
            [PREFIX + "Menu.Configure"] = "Configure",
            [PREFIX + "Settings.Title"] = "Tracking Code Manager settings",
            [PREFIX + "Settings.Fields.Enable"] = "Enable",
            [PREFIX + "Settings.Fields.showDebugInfo"] = "Show debug info (log file)",
            [PREFIX + "Settings.Fields.SerialNumber"] = "Serial number",
            [PREFIX + "Settings.Fields.EstimateDeliveryDateOffset"] = "Estimated delivery date offset (days)",
            [PREFIX + "Settings.Fields.IsRegisted"] = "Registered",
            [PREFIX + "Settings.Fields.StoreUrl"] = "Store URL",
            [PREFIX + "Settings.GetLogFile"] = "Download log file",
            [PREFIX + "Settings.ClearLogFile"] = "Clear log file",
            [PREFIX + "Settings.CreateSampleData"] = "Create sample data",
            [PREFIX + "Settings.ClearData"] = "Delete all tracking codes",
            [PREFIX + "TrackingCode.List"] = "Tracking codes",
            [PREFIX + "TrackingCode.AddNew"] = "Add new",
            [PREFIX + "TrackingCode.EditDetails"] = "Edit tracking code",
            [PREFIX + "TrackingCode.BackToList"] = "back to tracking code list",
            [PREFIX + "TrackingCode.Save"] = "Save",
            [PREFIX + "TrackingCode.SaveContinue"] = "Save and continue edit",
            [PREFIX + "TrackingCode.Delete"] = "Delete",
            [PREFIX + "TrackingCode.Added"] = "The new tracking code has been added successfully.",
            [PREFIX + "TrackingCode.Updated"] = "The tracking code has been updated successfully.",
            [PREFIX + "TrackingCode.Deleted"] = "The tracking code has been deleted successfully.",
            [PREFIX + "TrackingCode.ActivityLog.Add"] = "Added a new tracking code (ID = {0})",
            [PREFIX + "TrackingCode.ActivityLog.Edit"] = "Edited a tracking code (ID = {0})",
            [PREFIX + "TrackingCode.ActivityLog.Delete"] = "Deleted a tracking code (ID = {0})",
            [PREFIX + "TrackingCode.Fields.Name"] = "Name",
            [PREFIX + "TrackingCode.Fields.Name.Required"] = "Name is required.",
            [PREFIX + "TrackingCode.Fields.TypeTag"] = "Type",
            [PREFIX + "TrackingCode.Fields.MerchantId"] = "Merchant / account ID",
            [PREFIX + "TrackingCode.Fields.StoreId"] = "Store",
            [PREFIX + "TrackingCode.Fields.Published"] = "Published",
            [PREFIX + "TrackingCode.Fields.DisplayOrder"] = "Display order",
            [PREFIX + "TrackingCode.Fields.TrackingScriptBeforeEndHead"] = "Script before </head>",
            [PREFIX + "TrackingCode.Fields.TrackingScriptAfterStartBody"] = "Script after <body>",
            [PREFIX + "TrackingCode.Fields.TrackingScriptBeforeEndBody"] = "Script before </body>",
            [PREFIX + "TrackingCode.Fields.IncludeInPages"] = "Pages",
            [PREFIX + "TrackingCode.Fields.HidePrivateData"] = "Hide private data",
            [PREFIX + "TrackingCode.Fields.Controller"] = "Controller",
            [PREFIX + "TrackingCode.Fields.Action"] = "Action",
            [PREFIX + "TrackingCode.Fields.ExcludeTax"] = "Exclude tax",
            [PREFIX + "TrackingCode.Fields.ExcludeShippingFee"] = "Exclude shipping fee",
            [PREFIX + "TrackingCode.Fields.ProductKey"] = "Product key",
            [PREFIX + "TrackingCode.Fields.TransactionKey"] = "Transaction key",
        };

        /// <summary>
        /// Resolved from the engine on each use rather than injected, because a static class has no
        /// constructor to take it.
        /// </summary>
        private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

        /// <summary>
        /// Adds the resources of the plugin
        /// </summary>
        public static async Task InstallAsync()
        {
            await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);
        }

        /// <summary>
        /// Adds the missing resources and updates the changed ones
        /// </summary>
        public static async Task UpdateAsync()
        {
            // Does the same as InstallAsync: add-or-update both inserts keys that are new since
            // the install and overwrites texts that have changed.
            await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);
        }

        /// <summary>
        /// Removes the resources of the plugin
        /// </summary>
        /// <param name="name">Name of the plugin (the resource keys begin "Admin." + name + ".")</param>
        public static async Task UnInstallAsync(string name)
        {
            // For example, with name MelveVo.Plugin.Misc.TrackingCodeManager the prefix is
            // Admin.MelveVo.Plugin.Misc.TrackingCodeManager., which is exactly PREFIX, so every
            // key above is removed. Any other name leaves these keys in place and removes the keys
            // under its own prefix instead.
            await LocalizationService.DeleteLocaleResourcesAsync($"Admin.{name}.");
        }
    }
}

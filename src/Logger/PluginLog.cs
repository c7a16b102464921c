namespace MelveVo.Plugin.Misc.TrackingCodeManager.Logger
{
    /// <summary>
    /// Names of the plugin
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// System name of the plugin (its folder ~/Plugins/MelveVo.TrackingCodeManager/, its permission, its activity log keys)
        /// </summary>
        public const string SystemName = "MelveVo.TrackingCodeManager";
    }
}

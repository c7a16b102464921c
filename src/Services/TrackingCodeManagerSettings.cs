using System;
using Nop.Core.Configuration;


namespace MelveVo.Plugin.Misc.TrackingCodeManager
{
    /// <summary>
    /// TrackingCodeManagerSettings
    /// </summary>
    public class TrackingCodeManagerSettings : ISettings
    {
        /// <summary>
        /// Arquivos de Log do Plugin: Nop.Plugin.Misc.TrackingCode.*
        /// </summary>
        public bool showDebugInfo { get; set; }
        /// <summary>
        /// Serial numer for the Register Validator
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Activate TrackingCodeManager Plugin
        /// </summary>
        public bool Enable { get; set; }
        /// <summary>
        /// Offset for calculate the Estimate Delivery Date 
        /// </summary>
        public int EstimateDeliveryDateOffset { get; set; }
        /// <summary>
        /// Migration marker read by UpdateAsync and written as 207 on install.
        /// EstimateDeliveryDateOffset is not set on install and stays 0.
        /// </summary>
        public int Version { get; set; }
    }
}

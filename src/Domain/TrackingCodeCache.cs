/*
 * Serializable view of a tracking code that holds one script with its position, uses enums instead
 * of integer ids, and lists the page type ids it applies to.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Domain
{
    [Serializable]
    public class TrackingCodeCache
    {
        public TrackingCodeCache()
        {
            // PageTypeIds starts empty, so callers can add to it at once; the public setter can
            // still replace it with null.
            PageTypeIds = new List<int>();
        }
        public int Id { get; set; }
        public TypeTag TypeTag { get; set; }
        public ScriptPosition ScriptPosition { get; set; }
        public string TrackingScript { get; set; }
        public IList<int> PageTypeIds { get; set; }
        public ProductKey ProductKey { get; set; }
        public TransactionKey TransactionKey { get; set; }
        public string MerchantId { get; set; }
        public bool HidePrivateData { get; set; }
        public bool ExcludeTax { get; set; }
        public bool ExcludeShippingFee { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
    }
}

/*
 * Persisted tracking-code record holding per-store script snippets for three page positions,
 * filters on pages, controller and action, and options for tax, shipping fee and private data. Its
 * enum-typed properties are views over stored integer ids.
 */
using System.Reflection;
using Nop.Core;

namespace MelveVo.Plugin.Misc.TrackingCodeManager.Domain
{
    [Obfuscation(Feature = "renaming,string encryption", Exclude = true)]
    public class TrackingCode : BaseEntity
    {
        /// <summary>
        /// Stored value behind TypeTag; setting either one changes the other.
        /// </summary>
        public int TypeTagId { get; set; }
        public string Name { get; set; }
        public int StoreId { get; set; }
        public string MerchantId { get; set; }
        public bool Published { get; set; }
        public string TrackingScriptBeforeEndHead { get; set; }
        public string TrackingScriptAfterStartBody { get; set; }
        public string TrackingScriptBeforeEndBody { get; set; }
        public string IncludeInPages { get; set; }
        public int DisplayOrder { get; set; }
        public bool HidePrivateData { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        public bool ExcludeTax { get; set; }
        public bool ExcludeShippingFee { get; set; }
        /// <summary>
        /// These two ids store the values behind the ProductKey and TransactionKey properties
        /// below.
        /// </summary>
        public int ProductKeyId { get; set; }
        public int TransactionKeyId { get; set; }

        /// <summary>
        /// The cast has no range check, so an id with no matching TypeTag member still round-trips
        /// as an unnamed enum value.
        /// </summary>
        public TypeTag TypeTag 
        {
            get => (TypeTag)TypeTagId;
            set => TypeTagId = (int)value;
        }

        public ProductKey ProductKey
        {
            get => (ProductKey)ProductKeyId;
            set => ProductKeyId = (int)value;
        }

        public TransactionKey TransactionKey
        {
            get => (TransactionKey)TransactionKeyId;
            set => TransactionKeyId = (int)value;
        }
    }
}

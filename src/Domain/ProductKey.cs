namespace MelveVo.Plugin.Misc.TrackingCodeManager.Domain
{
    /// <summary>
    /// Which product value identifies a product in the tracking scripts
    /// </summary>
    public enum ProductKey
    {
        /// <summary>
        /// These numbers are the option values posted as ProductKeyId, so keep them unchanged.
        /// </summary>
        Id = 0,
        Sku = 1,
        ManufacturerPartNumber = 2,
        Gtin = 3,
    }
}

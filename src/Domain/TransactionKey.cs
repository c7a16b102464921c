namespace MelveVo.Plugin.Misc.TrackingCodeManager.Domain
{
    /// <summary>
    /// Which order value identifies a transaction: the order's identifier, or its (custom) order number
    /// </summary>
    public enum TransactionKey
    {
        /// <summary>
        /// These numbers are the option values posted as TransactionKeyId, so keep them unchanged.
        /// </summary>
        Id = 0,
        OrderId = 1,
    }
}

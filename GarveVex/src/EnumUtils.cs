namespace GarveVex
{
    /// <summary>
    /// Purchase invoice type, contains both sign state and read state
    /// </summary>
    public enum PurchaseInvoiceType
    {
        /// <summary>
        /// Unread signed invoice
        /// </summary>
        Signed        = 1,

        /// <summary>
        /// Read replaced invoice
        /// </summary>
        Replaced      = 2,

        /// <summary>
        /// Read adjusted invoice
        /// </summary>
        Adjusted      = 3,

        /// <summary>
        /// Unread replace invoice
        /// </summary>
        Replace       = 4,

        /// <summary>
        /// Unread adjust up invoice
        /// </summary>
        AdjustUp      = 5,

        /// <summary>
        /// Unread adjust down invoice
        /// </summary>
        AdjustDown    = 6,

        /// <summary>
        /// Unread adjust info invoice
        /// </summary>
        AdjustInfo    = 7,

        /// <summary>
        /// Unread canceled invoice
        /// </summary>
        Canceled      = 8

    }

    /// <summary>
    /// Invoice tax type for synchronize
    /// </summary>
    public enum PurchaseInvoiceSnycTaxType
    {
        /// <summary>
        /// New invoice, include unsigned new invoice form taxentity 
        /// and replaced/adjusted invoice(to get original invoice)
        /// </summary>
        New       = 1,

        /// <summary>
        /// replace invoice
        /// </summary>
        Replace   = 2,

        /// <summary>
        /// adjust invoice
        /// </summary>
        Adjust    = 3,

        /// <summary>
        /// replaced invoice
        /// </summary>
        Replaced  = 4,

        /// <summary>
        /// adjusted invoice
        /// </summary>
        Adjusted  = 5,

        /// <summary>
        /// canceled invoice
        /// </summary>
        Canceled  = 6
    }
}

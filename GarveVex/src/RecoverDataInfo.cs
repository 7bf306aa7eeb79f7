using System;

namespace GarveVex
{
    /// <summary>
    /// One period of a unit to sync from the tax portal.
    /// </summary>
    public class RecoverDataInfo
    {
        public string ForceTaxCode { get; set; }
        public int IdResync { get; set; }
        public string SyncType { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int IdProgress { get; set; }
    }
}

using System;

namespace GarveVex.Common
{
    /// <summary>
    /// What the status-sync file records of a unit's sync.
    /// </summary>
    public class InforRes
    {
        public string UserName { get; set; }
        public string Type { get; set; }
        public int IdResync { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}

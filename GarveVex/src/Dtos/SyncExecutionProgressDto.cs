using System;

namespace GarveVex.Dtos
{
    /// <summary>
    /// A sync period as the unit's server keeps it.
    /// </summary>
    public class SyncExecutionProgressDto
    {
        public int IdProgress { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}

namespace GarveVex.Dtos
{
    /// <summary>
    /// A unit to check for invoices that its server lacks.
    /// </summary>
    public class InvMissingDto
    {
        public string AdminTax { get; set; }
        public string Domain { get; set; }
        public string AdminUser { get; set; }
        public string AdminPass { get; set; }
        public string TaxCode { get; set; }
    }
}

/*
 * One line item of a purchase invoice, linked back to its invoice by PurchaseInvId and collected
 * in PurchaseInvoice.Prods.
 */
namespace GarveVex
{
	public class PurchaseInvProd
	{	
		public virtual int Id { get; set; }		
		public virtual string Code { get; set; }		
		public virtual string Name { get; set; }		
		public virtual decimal? Price { get; set; }		
		public virtual decimal? Quantity { get; set; }		
		public virtual string Unit { get; set; }		
		public virtual decimal? Total { get; set; }		
		public virtual int VATRate { get; set; }		
		public virtual decimal? VATAmount { get; set; }		
		public virtual decimal? Discount { get; set; }		
		public virtual decimal? Amount { get; set; }		
		public virtual string Extra { get; set; }		
		public virtual int? ComID { get; set; }		
		public virtual int PurchaseInvId { get; set; }		
		public virtual string SupplierCode { get; set; }		
		public virtual decimal? DisCountMoney { get; set; }		
		public virtual decimal? TotalBeforeDis { get; set; }

        /// <summary>
        /// Non-nullable, unlike ProductResult.Feature, which is int?, so copying a missing value
        /// from a parsed item requires picking a default.
        /// </summary>
        public virtual int Feature { get; set; }
    }
}

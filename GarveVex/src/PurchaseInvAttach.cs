/*
 * Describes one file attached to a purchase invoice, tied to its parent through PurchaseInvId;
 * every property is virtual, so a subclass may override each one.
 */
namespace GarveVex
{
    using System;
	
	public class PurchaseInvAttach
	{	
		public virtual int Id { get; set; }		
		public virtual int PurchaseInvId { get; set; }		
		public virtual string FilePath { get; set; }		
		public virtual DateTime CreatedDate { get; set; }		
		public virtual DateTime ModifiedDate { get; set; }		
		public virtual string Name { get; set; }		
		public virtual int FileSizeKb { get; set; }		
		public virtual int Type { get; set; }		
		public virtual int CompanyId { get; set; }		
	}
}

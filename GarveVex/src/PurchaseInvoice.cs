/*
 * Models a purchase invoice with header, buyer and seller details, per-rate totals, raw XML and
 * PDF content, and child lists of products, fees and attachments. Many fields line up with
 * InvParserResult but with different types, so filling one from the other needs conversions. The
 * constructor prepares Prods and Fees as empty lists and gives ArisingDate a starting value.
 */
namespace GarveVex
{
    using System;
    using System.Collections.Generic;
	public class PurchaseInvoice
	{	
        /// <summary>
        /// ArisingDate starts at DateTime.MinValue rather than null, and Prods and Fees start empty
        /// so items can be added at once; InvAttach is not set here and stays null until assigned.
        /// </summary>
        public PurchaseInvoice()
        {
            ArisingDate =  DateTime.MinValue;
            Prods = new List<PurchaseInvProd>();
            Fees = new List<PurchaseInvFee>();
        }
		public virtual int Id { get; set; }		
		public virtual int ComId { get; set; }		
		public virtual string EnterpriseName { get; set; }		
		public virtual string Pattern { get; set; }		
		public virtual string Serial { get; set; }		
		/// <summary>
		/// Plain int, whereas InvParserResult.InvoiceNumber is decimal?, so copying it needs a cast
		/// and a choice for a null value.
		/// </summary>
		public virtual int InvoiceNo { get; set; }		
		public virtual string TaxCode { get; set; }		
		public virtual decimal? Total { get; set; }		
		public virtual string Currency { get; set; }		
		public virtual string Supplier { get; set; }		
		public virtual DateTime? CreatedDate { get; set; }		
		public virtual DateTime? ModifiedDate { get; set; }		
		public virtual System.Collections.Generic.ICollection<PurchaseInvAttach> InvAttach { get; set; }
		public virtual PurchaseInvoiceType Type { get; set; }		
		public virtual PurchaseInvoiceSnycTaxType TypeSyncTax { get; set; }		
		public virtual string Note { get; set; }		
		public virtual bool Payment { get; set; }		
		public virtual string Extra { get; set; }		
		/// <summary>
		/// Nullable decimal here, while InvParserResult.VATRate and PurchaseInvProd.VATRate are
		/// both int.
		/// </summary>
		public virtual decimal? VATRate { get; set; }		
		public virtual decimal? VATAmount { get; set; }		
		public virtual decimal? Amount { get; set; }		
		public virtual DateTime? ChargePeriod { get; set; }		
		public virtual string BuyerTaxCode { get; set; }		
		public virtual decimal? TaxDeduction { get; set; }		
		public virtual string LookupPage { get; set; }		
		public virtual decimal? TotalDiscount { get; set; }		
		public virtual DateTime? ReleaseDate { get; set; }		
		public virtual string BuyerCusName { get; set; }		
		public virtual string ExtraMessage { get; set; }		
		public virtual string PaymentMethod { get; set; }		
		public virtual string NumberToChar { get; set; }		
		public virtual string BuyerComName { get; set; }		
		public virtual string BuyerComAddress { get; set; }		
		public virtual string BuyerComTax { get; set; }		
		public virtual string SupplierLookup { get; set; }		
		public virtual string Fkey { get; set; }		
		public virtual string EnterpriseAddress { get; set; }		
		public virtual string InvoiceName { get; set; }
		/// <summary>
		/// A single string, while InvParserResult.BuyerCertificates is List&lt;string&gt;, so
		/// several certificates must be combined into one value to be stored here.
		/// </summary>
		public virtual string Certificates { get; set; }		
		public virtual string CertificateParse { get; set; }		
		public virtual int? ImportSrc { get; set; }		
		public virtual int? Status { get; set; }		
		public virtual bool IsLookUp { get; set; }
		public virtual string VerifyTaxInfo { get; set; }
		public virtual string VerifyInfo { get; set; }
		public virtual string PortalLink { get; set; }
        public virtual string Seller { get; set; }
        public virtual string SellerAddress { get; set; }
        public virtual string SellerTaxcode { get; set; }
        public virtual string BuyerDisplayName { get; set; }
        public virtual DateTime? SignedDate { get; set; }

        /// <summary>
        /// The rate-suffixed groups are not symmetric: Total has 0, 8, 5 and 10, Amount has 0, 5
        /// and 10 but no 8, and VATAmount has 5, 8 and 10 but no 0.
        /// </summary>
        public virtual decimal? Total0 { get; set; }
        public virtual decimal? Total8 { get; set; }
        public virtual decimal? Total5 { get; set; }
        public virtual decimal? Total10 { get; set; }
        public virtual decimal? TotalKCT { get; set; }
        public virtual decimal? TotalKKKNT { get; set; }
        public virtual decimal? TotalKhac { get; set; }
        public virtual decimal? TotalI { get; set; }

        public virtual decimal? Amount0 { get; set; }
        public virtual decimal? Amount5 { get; set; }
        public virtual decimal? Amount10 { get; set; }
        public virtual decimal? AmountI { get; set; }

        public virtual decimal? VATAmount5 { get; set; }
        public virtual decimal? VATAmount8 { get; set; }
        public virtual decimal? VATAmount10 { get; set; }
        public virtual decimal? VATAmountKKKNT { get; set; }
        public virtual decimal? VATAmountKhac { get; set; }
        public virtual string Sp { set; get; }
        public virtual string AmountInWords { set; get; }
        public virtual string TaxAuthorityCode { set; get; }
        /// <summary>
        /// Holds the raw XML as bytes, next to its file name and the PDF bytes.
        /// </summary>
        public virtual byte[] XmlValue { set; get;}
        public virtual string XmlFileName { set; get; }
        public virtual byte[] PdfValue { set; get; }
        /// <summary>
        /// Nullable, yet a new instance holds DateTime.MinValue here, so null appears only if a
        /// caller assigns it.
        /// </summary>
        public virtual DateTime? ArisingDate { get; set; }
        public virtual IList<PurchaseInvProd> Prods { get; set; }
        public virtual IList<PurchaseInvFee> Fees { get; set; }
    }
}

using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Xml;
using log4net;
using System.Xml.Serialization;

namespace GarveVex
{
    public class ProductResult
    {
        public int? Feature { set; get; }
        public string LineNumber { set; get; }
        public string ItemCode { set; get; }
        public string ItemName { set; get; }
        public string UnitName { set; get; }
        public decimal? Quantity { set; get; }
        public decimal? UnitPrice { set; get; }
        public decimal? ItemTotalAmountWithoutVat { set; get; }
        public decimal? DiscountRate { set; get; }
        public decimal? ItemDiscount { set; get; }
        public int VatPercentage { set; get; }
        public decimal? VatAmount { set; get; }
        public decimal? ItemTotalAmountWithVat { set; get; }
    }
    public class SetParser
    {
        public string Name { set; get; }
        public Dictionary<string, string> KeyPattern { set; get; }
        public SetParser()
        {
            KeyPattern = new Dictionary<string, string>();
        }
    }

   

    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public  class InvParserResult
    {
        public string TaxAuthorityCode { set; get; }
        public string PortalLink { set; get; }
        public string ReservationCode { set; get; }
        public string TotalAmountWithVATInWords { set; get; }        
        public decimal? TotalAmountWithVAT { set; get; }
        public decimal? TotalVATAmount { set; get; }
        public decimal? DiscountAmount { set; get; }
        public decimal? TotalAmountWithoutVAT { set; get; }
        public int VATRate { set; get; }
        public List<ProductResult> Item { set; get; }
        public string BuyerAddressLine { set; get; }
        public string BuyerTaxCode { set; get; }
        public string BuyerLegalName { set; get; }
        public string BuyerDisplayName { set; get; }
        public string SellerAddressLine { set; get; }
        public string SellerTaxCode { set; get; }
        public string SellerLegalName { set; get; }
        public string CurrencyCode { set; get; }
        public string PaymentMethodName { set; get; }
        public DateTime? InvoiceIssuedDate { set; get; }
        public decimal? InvoiceNumber { set; get; }
        public DateTime? InvoiceSignedDate { set; get; }
        public string InvoiceSeries { set; get; }
        public string TemplateCode { set; get; }
        public string InvoiceName { set; get; }
        public List<string> BuyerCertificates { set; get; }
        public string TaxPortCertificate { set; get; }
    }


}

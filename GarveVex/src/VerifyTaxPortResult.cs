/*
 * Bundles one verification run: when it ran, an image path, separate VerifyInfo outcomes for
 * seller, invoice and value, and the invoice details read back in InvTaxPortInfo.
 */
using System;

namespace GarveVex
{
    public class VerifyTaxPortResult
    {
        public DateTime VerifyDate { get; set; }
        public string VerifyImagePath { get; set; }
        public VerifyInfo VerifySeller { get; set; }
        public VerifyInfo VerifyInvoice { get; set; }
        public VerifyInfo VerifyValue { get; set; }
        public InvTaxPortInfo InvTaxPortInfo { get; set; }
    }
    public class InvTaxPortInfo
    {
        public string Seller { get; set; }
        public string SellerTaxCode { get; set; }
        public string SellerAddress { get; set; }
        public string SellerStatusStr { get; set; }
        /// <summary>
        /// Nullable so an absent status stays distinct from any integer code; SellerStatusStr holds
        /// the text form beside it.
        /// </summary>
        public int? SellerStatus { get; set; }
        public string TaxAgency { get; set; }
        public string Pattern { get; set; }
        public string Serial { get; set; }
        public string InvNo { get; set; }
        public string InvType { get; set; }
        /// <summary>
        /// Kept as a string, so no date parsing or format is imposed here.
        /// </summary>
        public string StartedDate { get; set; }
        public string InvStatusStr { get; set; }
        /// <summary>
        /// Nullable like SellerStatus, paired with the text in InvStatusStr.
        /// </summary>
        public int? InvStatus { get; set; }
        public string Note { get; set; }
        public string PrintType { get; set; }
    }
}

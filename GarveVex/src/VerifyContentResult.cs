/*
 * Collects the per-field check outcomes for an invoice's content. Dates, amounts, seller tax code,
 * pattern and serial each carry a VerifyInfo. The three buyer fields use VerifyCompareInfo, which
 * also keeps the two values that were compared.
 */
using System;

namespace GarveVex
{
    public class VerifyContentResult
    {
        /// <summary>
        /// ValidDate is a plain DateTime rather than a check outcome, so it has no code, message or
        /// validity flag.
        /// </summary>
        public DateTime ValidDate { get; set; }
        public VerifyInfo ArisingDate { get; set; }
        public VerifyInfo SignedDate { get; set; }
        public VerifyCompareInfo Buyer { get; set; }
        public VerifyCompareInfo BuyerTaxCode { get; set; }
        public VerifyCompareInfo BuyerAddress { get; set; }
        public VerifyInfo Total { get; set; }
        public VerifyInfo VATAmount { get; set; }
        public VerifyInfo Amount { get; set; }
        public VerifyInfo TotalMoney { get; set; }
        public VerifyInfo SellerTaxCode { get; set; }
        public VerifyInfo Pattern { get; set; }
        public VerifyInfo Serial { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace GarveVex
{
    /// <summary>
    /// An invoice as the tax portal lists and details it; the JSON keys are the lower-case names.
    /// Hdhhdvu items are kept as dynamic JSON objects.
    /// </summary>
    public class PurchaseInvTG
    {
        public string NBMST { get; set; }
        public string NBTen { get; set; }
        public string NBDChi { get; set; }
        public int? KHMSHDon { get; set; }
        public string KHHDon { get; set; }
        public int? SHDon { get; set; }
        public string Thdon { get; set; }
        public DateTime? Tdlap { get; set; }
        public DateTime? Ntao { get; set; }
        public string DVTTe { get; set; }
        public string CQT { get; set; }
        public int? Tthai { get; set; }
        public double? Tgtcthue { get; set; }
        public double? Tgtthue { get; set; }
        public double? Tgtphi { get; set; }
        public double? Ttcktmai { get; set; }
        public double? Tgtttbso { get; set; }
        public string Tgtttbchu { get; set; }
        public string Nbcks { get; set; }
        public List<dynamic> Hdhhdvu { get; set; }
        public List<THTTLTSuat> Thttltsuat { get; set; }
        public List<THTTLPhi> Thttlphi { get; set; }
    }

    /// <summary>
    /// Totals of one VAT rate group.
    /// </summary>
    public class THTTLTSuat
    {
        public string TSuat { get; set; }
        public double? THTien { get; set; }
        public double? TThue { get; set; }
    }

    /// <summary>
    /// One fee row.
    /// </summary>
    public class THTTLPhi
    {
        public string TLPhi { get; set; }
        public double? TPhi { get; set; }
    }
}

/*
 * Describes a certificate with its dates, serial and tax code as strings, its subject as a
 * name-to-value dictionary, and a list of VerifyInfo check outcomes.
 */
using System.Collections.Generic;

namespace GarveVex
{
    public class X509Cert
    {
        public string CN { get; set; }
        public string ValidDate { get; set; }
        public string ExpiredDate { get; set; }
        public string SignedDate { get; set; }
        public string Serial { get; set; }
        public string VersionCA { get; set; }
        public string TaxCode { get; set; }
        /// <summary>
        /// Subject and VerifyInfos have no initializer and stay null until a caller assigns them.
        /// </summary>
        public Dictionary<string, string> Subject { get; set; }
        public List<VerifyInfo> VerifyInfos { get; set; }
    }
}

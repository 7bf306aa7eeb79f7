/*
 * Result types for signature verification: one gathers the checked certificates, a validity date
 * and per-check outcomes, the other pairs a tax-port certificate with its check outcome.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using log4net;

namespace GarveVex
{
    public class VerifySignatureResult
    {
        public DateTime ValidDate { set; get; }
        public List<X509Cert> Certs { set; get; }
        public VerifyInfo Signature { set; get; }
        public VerifyInfo VerifyCerts { set; get; }
        public VerifyTaxPortCertResult VerifyTaxPortCertResult { set; get; }
        /// <summary>
        /// Only Certs is created here, starting empty; every other reference property stays null
        /// until assigned.
        /// </summary>
        public VerifySignatureResult()
        {
            Certs = new List<X509Cert>();
        }
    }

    public class VerifyTaxPortCertResult
    {
        public VerifyInfo VerifyTaxPortCert { set; get; }
        public X509Cert Cert { set; get; }
    }
    
    
}

/*
 * Bundles the outcome of checking an XML document: a date, the signature verification result and
 * the content check result, with both result objects null until assigned.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml.Xsl;
using System.Xml.Schema;
using log4net;
using System.Web.Security;
using log4net.Appender;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveVex
{
    public class VerifyXMLResult
    {
        public DateTime ValidDate { set; get; }
        public VerifySignatureResult Signature { set; get; }
        public VerifyContentResult Content { set; get; }
    }
    
}

using System.Net;

namespace EasyInvoiceSigning.Common.Helpers
{
    public class SercurityProtocolUtils
    {
        /// <summary>
        /// Adds TLS 1.2 to the protocols ServicePointManager offers, keeping the others.
        /// </summary>
        public static void ValidateProtocolSecurity()
        {
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
        }
    }
}

using System;
using System.Linq;

namespace GarveVex
{
    /// <summary>
    /// Represent the type of invoice data file
    /// </summary>
    public enum InvAttachmentType
    {
        /// <summary>
        /// Type is invoice in PDF format
        /// </summary>
        PDF = 1,

        /// <summary>
        /// Type is invoice in xml format
        /// </summary>
        XML = 2,

        /// <summary>
        /// Type is other attachment
        /// </summary>
        Attachment = 3,

        /// <summary>
        /// Type is expiry invoice PDF, from caputure api
        /// </summary>
        Capture = 4,

        /// <summary>
        /// Type is expiry invoice PDF, exists verification code
        /// </summary>
        VerifyImage = 5,

        /// <summary>
        /// Type is invoice in HTML format
        /// </summary>
        HTML = 6
    }
}

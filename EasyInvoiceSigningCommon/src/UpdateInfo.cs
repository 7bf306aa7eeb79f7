/*
 * Maps an updates XML document with repeated item elements into a list of update entries.
 */
using AutoUpdaterDotNET;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EasyInvoiceSigning.Common
{
    [XmlRoot("updates")]
    public class UpdateInfo
    {
        [XmlElement("item")]
        public List<UpdateInfoEventArgs> Items { get; set; }
    }
}

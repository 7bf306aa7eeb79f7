/*
 * Holds a search outcome as two strings, a result and an invoice status.
 */
namespace GarveVex
{
    public class C78SearchResult
    {
        public string Result { get; set; }
        public string InvoiceStatus { get; set; }
    }
}

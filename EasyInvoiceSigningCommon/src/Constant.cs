/*
 * Names combined into the per-user data folder path.
 */
namespace EasyInvoiceSigning.Common
{
    public class Constant
    {
        public const string AppName = "TeldaLia";
        public const string CompanyName = "Dramezo";
    }
}

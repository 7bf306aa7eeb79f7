/*
 * Describes one check outcome as a code, a message and a validity flag; VerifyCompareInfo adds the
 * two compared values.
 */
namespace GarveVex
{
    public class VerifyInfo
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public bool IsValid { get; set; }
    }
    public class VerifyCompareInfo : VerifyInfo
    {
        public string Val1 { get; set; }
        public string Val2 { get; set; }
    }
}

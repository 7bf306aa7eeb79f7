/*
 * Describes a named fee with an integer id and a decimal amount; every property is virtual, so
 * subclasses may override them.
 */
namespace GarveVex
{
    public class PurchaseInvFee
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual decimal Amount { get; set; }
    }
}

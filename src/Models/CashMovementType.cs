/*
 * Direction of a cash movement, with In as 0 and Out as 1.
 */
namespace EsnafKasa.Models
{
    public enum CashMovementType
    {
        In = 0,
        Out = 1
    }
}

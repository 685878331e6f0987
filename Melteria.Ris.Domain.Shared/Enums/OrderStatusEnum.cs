/*
 * Order states; OrderEntity.Create starts at Pending and Cancel sets Cancelled.
 */
namespace Melteria.Ris.Enums;

public enum OrderStatusEnum
{
    Pending = 0,
    Confirmed = 1,
    Completed = 2,
    Cancelled = 3
}

// Stand-in for the order module (GALREVAN.OrderService.Entities.Enums.OrderStatusEnum).
namespace GALREVAN.OrderService.Entities.Enums
{
    public enum OrderStatusEnum
    {
        OrderCreated
    }
}

// Stand-in for the order module (GALREVAN.OrderService.Entities.BaseOrderEntity): an order that the
// module hands to its order-group hooks. The hooks here read none of its fields.
namespace GALREVAN.OrderService.Entities
{
    public class BaseOrderEntity
    {
    }
}

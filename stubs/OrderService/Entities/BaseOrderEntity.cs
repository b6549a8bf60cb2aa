// Stand-in for the order module (GALREVAN.OrderService.Entities.BaseOrderEntity): an order that the
// module hands to its order-group hooks and keeps in its own store.
namespace GALREVAN.OrderService.Entities
{
    public class BaseOrderEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public DateTime? OrderDate { get; set; }
        public string WorkflowState { get; set; }
    }
}

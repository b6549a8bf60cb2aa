// Stand-in for the order module (GALREVAN.OrderService.Entities.BaseOrderEntity): an order as the
// module keeps it in its own store and hands it to its order-group hooks.
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;
using Newtonsoft.Json;

namespace GALREVAN.OrderService.Entities
{
    public class BaseOrderEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string OrderNumber { get; set; }
        public DateTime? OrderDate { get; set; }
        public string CreatedChannel { get; set; }
        public string WorkflowState { get; set; }
        public string TrackingNumber { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public decimal? OrderFormsTotal { get; set; }
        public string MetadataContent { get; set; }

        [NotMapped]
        public List<MetadataValue> MetadataObjs
        {
            get => string.IsNullOrEmpty(MetadataContent) ? new List<MetadataValue>() : JsonConvert.DeserializeObject<List<MetadataValue>>(MetadataContent);
            set => MetadataContent = value == null ? null : JsonConvert.SerializeObject(value);
        }
    }
}

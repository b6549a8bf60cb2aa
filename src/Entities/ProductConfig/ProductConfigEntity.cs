using GALREVAN.ZalroLio.Entities.Base;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A product setting of an application.
    /// </summary>
    public class ProductConfigEntity : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

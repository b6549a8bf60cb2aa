// Stand-in for the product module (GALREVAN.PIM.Entities.ProductTemplate): a product template, as
// its hooks read it.
namespace GALREVAN.PIM.Entities
{
    public class ProductTemplate
    {
        public Guid Id { get; set; }
        public string DefaultCode { get; set; }
        public string Name { get; set; }
    }
}

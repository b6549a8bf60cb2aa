using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a product setting that a patch may change; unset fields stay as stored.
    /// </summary>
    public class ProductConfigPatchModel
    {
        public Guid? Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

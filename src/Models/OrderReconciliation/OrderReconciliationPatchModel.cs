using System;

namespace GALREVAN.ZalroLio.Models
{
    /// <summary>
    /// The fields of a reconciliation record that a patch may change; unset fields stay as stored.
    /// </summary>
    public class OrderReconciliationPatchModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

/*
 * Carries a target Id plus optional Name, Description and IsSkipped values for a patch.
 */
using System;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionPatchModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool? IsSkipped { get; set; }
    }
}

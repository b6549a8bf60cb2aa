/*
 * Carries a target Id plus optional Name and Description values for a patch.
 */
using System;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionSingtelPatchModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

/*
 * Carries a target Id plus optional Name and Description values for a patch.
 */
using System;

namespace GALREVAN.ZalroLio.Models
{
    public class TransactionInmQLTPatchModel
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

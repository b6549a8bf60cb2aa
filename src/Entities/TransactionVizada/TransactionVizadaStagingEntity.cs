using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A Vizada record saved to staging.
    /// </summary>
    [Table("TransactionVizadaStaging")]
    public class TransactionVizadaStagingEntity : TransactionVizadaBaseEntity
    {
    }
}

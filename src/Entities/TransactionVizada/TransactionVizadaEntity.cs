using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.ZalroLio.Entities
{
    /// <summary>
    /// A record of a Vizada file, linked to its staging transaction.
    /// </summary>
    [Table("TransactionVizada")]
    public class TransactionVizadaEntity : TransactionVizadaBaseEntity
    {
    }
}

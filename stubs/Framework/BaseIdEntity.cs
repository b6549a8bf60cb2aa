// Stand-in for the maker's framework (GALREVAN.Framework.Entities.BaseIdEntity): the key and
// application of a record, which the Dapper queries read before loading whole records.
namespace GALREVAN.Framework.Entities
{
    public class BaseIdEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
    }
}

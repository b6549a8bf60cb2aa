// Stand-in for the maker's framework (GALREVAN.Framework.Business.RequestUser): the user a
// request acts for.
namespace GALREVAN.Framework.Business
{
    public class RequestUser
    {
        public Guid UserId { get; set; }
    }
}

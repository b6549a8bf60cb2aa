// Stand-in for the maker's framework (GALREVAN.Framework.DB.IDbConnectionStringResolver): the
// connection string of an application's database. The stand-in has one database for every
// application.
namespace GALREVAN.Framework.DB
{
    public interface IDbConnectionStringResolver
    {
        string GetConnectionString(Guid applicationId);
    }

    public class DbConnectionStringResolver : IDbConnectionStringResolver
    {
        private readonly string _connectionString;

        public DbConnectionStringResolver(string connectionString)
        {
            _connectionString = connectionString;
        }

        public string GetConnectionString(Guid applicationId)
        {
            return _connectionString;
        }
    }
}

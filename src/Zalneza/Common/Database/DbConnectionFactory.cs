/*
 * Opens and returns a new MySqlDbConnection from the "dataView" connection string on every call,
 * and leaves closing and disposing it to the caller.
 */
using System.Configuration;
using System.Data;
using Zalneza.Common.Database.MySQL;

namespace Zalneza.Common.Database
{
    /// <summary>
    /// Opens the service's database connection from the "dataView" connection string.
    /// </summary>
    public class DbConnectionFactory
    {
        private static readonly DbConnectionFactory instance = new DbConnectionFactory();

        public static DbConnectionFactory DefaultInstance()
        {
            return instance;
        }

        public IDbConnection AcquireDbConnection()
        {
            // If the configuration has no "dataView" entry, the indexer returns null and reading
            // ConnectionString throws NullReferenceException.
            IDbConnection connection = new MySqlDbConnection(ConfigurationManager.ConnectionStrings["dataView"].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}

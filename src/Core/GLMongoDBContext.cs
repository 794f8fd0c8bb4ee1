using Core.Interface;
using MongoDB.Driver;

namespace Core
{
    /// <summary>
    /// Opens one database from a MongoDB connection string and a database name.
    /// </summary>
    public class GLMongoDBContext : IGLMongoDBContext
    {
        public GLMongoDBContext(string connectionString, string databaseName)
        {
            Database = new MongoClient(connectionString).GetDatabase(databaseName);
        }

        public IMongoDatabase Database
        {
            get;
            private set;
        }

        public void Dispose()
        {
            Database = null;
        }
    }
}

using MongoDB.Driver;
using System;

namespace Core.Interface
{
    /// <summary>
    /// Holds the MongoDB database that the queue handlers read and write.
    /// </summary>
    public interface IGLMongoDBContext : IDisposable
    {
        IMongoDatabase Database { get; }
    }
}

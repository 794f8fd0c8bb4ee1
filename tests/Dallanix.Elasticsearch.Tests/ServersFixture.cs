using Core;
using Dallanix.Elasticsearch.Handlers.Mongo;
using Servers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dallanix.Elasticsearch.Tests
{
    /// <summary>
    /// Starts the Elasticsearch and MongoDB replacements of stubs/Servers in-process for one test
    /// class; each test takes a company of its own.
    /// </summary>
    public class ServersFixture : IDisposable
    {
        private static long _lastCompanyId = 1000;
        private readonly ElasticsearchServer _elasticsearch = new ElasticsearchServer(0);
        private readonly MongoServer _mongo = new MongoServer(0);

        public ServersFixture()
        {
            _elasticsearch.Start();
            _mongo.Start();
            Elasticsearch = new ElasticsearchDBContext("http://127.0.0.1:" + _elasticsearch.Port, "test-access-key", "test-secret-key");
        }

        public ElasticsearchDBContext Elasticsearch { get; private set; }

        public GLMongoDBContext Mongo() => new GLMongoDBContext("mongodb://127.0.0.1:" + _mongo.Port, "tests");

        public IndexQueueMongoDataHandler Queue() => new IndexQueueMongoDataHandler(Mongo());

        public static long NewCompanyId() => Interlocked.Increment(ref _lastCompanyId);

        public static string Join<T>(IEnumerable<T> items, Func<T, string> name) => string.Join(",", items.Select(name));

        /// <summary>
        /// Waits for work that a call left running in the background.
        /// </summary>
        public static void WaitFor(Func<bool> done)
        {
            for (var tries = 0; tries < 100 && !done(); tries++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            _elasticsearch.Stop();
            _mongo.Stop();
        }
    }
}

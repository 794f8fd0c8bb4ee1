/*
 * Wraps the client taken from the context and the queue handler, both exposed as public fields,
 * and answers whether a company's alias exists.
 */
using Dallanix.Elasticsearch;
using Dallanix.Elasticsearch.Models.Mongo;
using Dallanix.Elasticsearch.Services;
using Nest;
using Dallanix.Elasticsearch.Handlers.Mongo;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Dallanix.Elasticsearch.Services
{
    public class ElasticServiceHandler
    {
        public ElasticClient client; // Reused client
        public IndexQueueMongoDataHandler indexQueue;
        public ElasticServiceHandler(IESDBContext context, IndexQueueMongoDataHandler _indexQueue)
        {
            client = context.Client;
            indexQueue = _indexQueue;
        }

        /// <summary>
        /// True only when the alias check response is valid and an alias named by the company id
        /// exists.
        /// </summary>
        public bool IsElasticIndexComplete(long companyId, IndexDocumentType type)
        {
            var aliasExistsResponse = client.AliasExists(s => s.Name(companyId.ToString()));

            return aliasExistsResponse.IsValid && aliasExistsResponse.Exists;
        }
    }
}

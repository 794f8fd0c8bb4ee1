/*
 * Declares a class whose only member is a parameterless constructor that does nothing, so it holds
 * no state.
 */
using Elasticsearch.Net;
using Dallanix.Elasticsearch;
using Dallanix.Elasticsearch.Handlers.Mongo;
using Dallanix.Elasticsearch.Models.Mongo;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Nest;

namespace Dallanix.Elasticsearch.Services
{
    public class HashtagIndexingService
    {
        public HashtagIndexingService()
        {

        }
    }
}

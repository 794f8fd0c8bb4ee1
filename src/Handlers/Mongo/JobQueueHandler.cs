/*
 * Binds the generic job queue store to QueueData<T> records in the JobQueueCompanyCollection
 * collection, adding no behaviour of its own.
 */
using Core.Interface;
using Dallanix.Elasticsearch.Models;
using Dallanix.Elasticsearch.Models.Mongo;
using MongoDB.Driver;

namespace Dallanix.Elasticsearch.Handlers.Mongo
{
    public class JobQueueHandler<T> : BaseJobQueueMongoHandler<QueueData<T>, T>
        where T : class
    {
        public JobQueueHandler(IGLMongoDBContext context) : base(context, QueueMongoDBCollection.JobQueueCompanyCollection)
        {

        }
    }
}

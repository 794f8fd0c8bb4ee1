/*
 * Contract implemented by BaseJobQueueMongoHandler. It covers queries with an optional filter,
 * adding or replacing a queue record, and moving a record between statuses. It is disposable
 * because the implementation disposes its Mongo context.
 */
using Dallanix.Elasticsearch.Models.Mongo;
using Dallanix.Elasticsearch.Interfaces.Mongo;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Dallanix.Elasticsearch.Interfaces
{
    public interface IJobQueueMongoHandler<TQueue, TData> : IDisposable
        where TQueue : IQueueData<TData>
        where TData : class
    {
        List<TQueue> Find(Expression<Func<TQueue, bool>> filter = null);
        bool AddQueue(TQueue queue);
        bool UpdateQueue(TQueue queue);
        void SetExecuteQueue(TQueue queue);
        void SetRetryQueue(TQueue queue, string message);
        void SetQueueFailed(TQueue queue);
        void SetQueueSucceed(TQueue queue);
    }
}

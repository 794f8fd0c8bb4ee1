/*
 * Keeps job queue records in one Mongo collection whose name comes from the enum passed to the
 * constructor. AddQueue first looks for the company's Pending record. If it finds one, it takes
 * that record's Id and routes through UpdateQueue, so the stored record is overwritten. Otherwise
 * it inserts a fresh Pending record. The status setters change the caller's object and then call
 * UpdateQueue, which replaces the whole document by Id. Dispose disposes the context given to the
 * constructor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Dallanix.Elasticsearch.Interfaces;
using Dallanix.Elasticsearch.Models.Mongo;
using MongoDB.Driver;
using Core.Interface;
using System.Linq.Expressions;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Dallanix.Elasticsearch.Interfaces.Mongo;

namespace Dallanix.Elasticsearch.Handlers.Mongo
{
    /// <summary>
    /// Generic store for per-company job queue records; a company has at most one Pending record,
    /// and each update replaces the record that carries the queue's Id.
    /// </summary>
    public class BaseJobQueueMongoHandler<TQueue, TData> : IJobQueueMongoHandler<TQueue, TData>
      where TQueue : IQueueData<TData>
        where TData: class
    {
        protected IGLMongoDBContext _context;
        protected string _collection;

        public BaseJobQueueMongoHandler(IGLMongoDBContext context, QueueMongoDBCollection collection)
        {
            _context = context;
            // The collection name is the enum member's name as text; for example,
            // JobQueueCompanyCollection becomes "JobQueueCompanyCollection".
            _collection = collection.ToString();
        }

        public List<TQueue> Find(Expression<Func<TQueue, bool>> filter = null)
        {
            List<TQueue> queueData = new List<TQueue>();
            var queryCollection = _context.Database.GetCollection<TQueue>(_collection);
            // A null filter falls through to a match-all query, so every record in the collection
            // is returned.
            if (filter != null)
            {
                queueData = queryCollection.Find(filter)
                                    .ToList();
            }
            else
            {
                queueData = queryCollection.Find(_ => true)
                    .ToList();
            }

            return queueData;
        }

        public virtual bool AddQueue(TQueue queue)
        {
            bool success = false;

            try
            {
                // Only Pending counts as existing. A company whose record is Processing therefore
                // gets a second, new Pending record inserted.
                var statusList = new List<QueueStatus> { QueueStatus.Pending };
                var pending = Find(c => c.CompanyId == queue.CompanyId && statusList.Contains(c.Status));
                if (pending.Count() > 0)
                {
                  // Reusing the stored Id makes UpdateQueue overwrite that record with the
                  // incoming object as it is. Its Status and CreatedOn are not reset the way the
                  // insert branch resets them.
                  queue.Id = pending.First().Id;
                  success = UpdateQueue(queue);
                }
                else
                {
                    // New records are always forced to Pending with a fresh CreatedOn and no
                    // CompletedOn, whatever the caller set.
                    queue.CreatedOn = DateTime.Now;
                    queue.Status = QueueStatus.Pending;
                    queue.CompletedOn = null;
                    _context.Database.GetCollection<TQueue>(_collection).InsertOne(queue);
                    success = true;
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and swallowed, so a failed lookup or insert shows up only
                // as a false return.
                Logger.Write(ex);
            }

            return success;
        }

        /// <summary>
        /// Replaces the whole record matched by Id; returns true only when exactly one record
        /// matched, and false on any exception after logging it.
        /// </summary>
        public virtual bool UpdateQueue(TQueue queue)
        {
            bool success = false;
            try
            {
                var companyCollection = _context.Database.GetCollection<TQueue>(_collection);
                // ModifiedOn is stamped on the caller's object before the replace, so it stays
                // changed even when no record matches.
                queue.ModifiedOn = DateTime.Now;
                success = companyCollection
                                        .ReplaceOne(fl => fl.Id == queue.Id, queue)
                                        .MatchedCount == 1;
            }
            catch (System.Exception ex)
            {
                Logger.Write(ex);
            }

            return success;
        }

        public virtual void SetExecuteQueue(TQueue queue)
        {
            // This setter and the three below it ignore UpdateQueue's result, so a failed write
            // goes unreported to the caller.
            queue.Status = QueueStatus.Processing;
            UpdateQueue(queue);
        }

        public virtual void SetRetryQueue(TQueue queue, string message)
        {
            queue.Status = QueueStatus.Pending;
            // Each retry adds another hour to the stored CreatedOn. For example, 10:00 becomes
            // 11:00, and a second retry makes it 12:00.
            queue.CreatedOn = queue.CreatedOn.AddHours(1);
            queue.Message = message;
            UpdateQueue(queue);
        }

        public virtual void SetQueueFailed(TQueue queue)
        {
            queue.Status = QueueStatus.Failed;
            UpdateQueue(queue);
        }

        public virtual void SetQueueSucceed(TQueue queue)
        {
            queue.Status = QueueStatus.Succeed;
            // Only success sets CompletedOn; a failed record keeps whatever CompletedOn it already
            // had.
            queue.CompletedOn = DateTime.Now;
            UpdateQueue(queue);
        }

        public void Dispose()
        {
            // Disposing the handler disposes the injected context, which affects anything else
            // holding the same context.
            this._context.Dispose();
        }
    }
}

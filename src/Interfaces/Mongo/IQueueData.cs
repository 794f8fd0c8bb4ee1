/*
 * Describes a queued item with an ObjectId, a status, timestamps, a message, an owning company id
 * and a payload of class type T.
 */
using Dallanix.Elasticsearch.Models.Mongo;
using MongoDB.Bson;
using System;

namespace Dallanix.Elasticsearch.Interfaces.Mongo
{
    public interface IQueueData<T> where T : class
    {
        ObjectId Id { get; set; }

        QueueStatus Status { get; set; }

        DateTime CreatedOn { get; set; }

        DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Unlike CreatedOn and ModifiedOn, this date is nullable, so it can stay unset.
        /// </summary>
        DateTime? CompletedOn { get; set; }

        string Message { get; set; }

        T Data { get; set; }

        long CompanyId { get; set; }
    }
}

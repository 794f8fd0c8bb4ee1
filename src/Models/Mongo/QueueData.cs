/*
 * Generic MongoDB queue entry that wraps a class-typed payload with a company ID, a status,
 * timestamps and a message.
 */
using Dallanix.Elasticsearch.Interfaces.Mongo;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace Dallanix.Elasticsearch.Models.Mongo
{
    /// <summary>
    /// Example implementation of the Mongo save data
    /// </summary>
    [BsonIgnoreExtraElements]
    public class QueueData<T>: IQueueData<T> where T:class
    {
        /// <summary>
        /// A new entry starts Pending with both CreatedOn and ModifiedOn at local time and no data;
        /// CompletedOn and Message stay null until a caller sets them.
        /// </summary>
        public QueueData(long companyId)
        {
            CreatedOn =  DateTime.Now;
            ModifiedOn = DateTime.Now;
            Status = QueueStatus.Pending;
            this.CompanyId = companyId;
            Data = null;
        }
        public ObjectId Id { get; set; }
        public QueueStatus Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public DateTime? CompletedOn { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
        public long CompanyId { get; set; }
    }
}

/*
 * Each member's name, via ToString, is used as the collection name.
 */
namespace Dallanix.Elasticsearch
{
    public enum QueueMongoDBCollection
    {
        IndexQueueAdvanceCollection,
        JobQueueCompanyCollection

    }
}

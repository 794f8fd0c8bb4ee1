/*
 * Explicit values skip 2, 4 and 6, which casts leave unnamed.
 */
namespace Dallanix.Elasticsearch.Models.Mongo
{
    public enum IndexStatus
    {
        OutOfStatus = 0,
        Pending = 1,
        Progress = 3,
        Success = 5,
        Error = 7
    }
}

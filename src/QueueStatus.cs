/*
 * Queue states; by sequence, Suspended is 4 and Deleted is 6.
 */
namespace Dallanix.Elasticsearch
{
    public enum QueueStatus
    {
        Pending = 1,
        Processing = 3,
        Suspended,
        Failed = 7,
        Succeed = 5,
        Deleted
    }
}

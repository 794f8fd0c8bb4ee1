/*
 * ASCENDING is 0 and DESC is 1, so ASCENDING is the default.
 */
namespace Dallanix.Elasticsearch
{
    public enum OrderBy
    {
        ASCENDING,
        DESC
    }
}

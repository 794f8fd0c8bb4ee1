/*
 * An enum with no named members, so only numbers stand for values.
 */
namespace Dallanix.Elasticsearch
{
    public enum Currency
    {
    }
}

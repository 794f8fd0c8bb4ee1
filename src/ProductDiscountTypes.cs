/*
 * An enum with no named members; its only default is 0.
 */
namespace Dallanix.Elasticsearch
{
    public enum ProductDiscountTypes
    {
    }
}

/*
 * Declares no named members, so every value is just a number.
 */
namespace Dallanix.Elasticsearch
{
    public enum ProductNonInventoryType
    {
    }
}

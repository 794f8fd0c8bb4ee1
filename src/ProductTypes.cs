/*
 * No named members are declared; default(ProductTypes) is 0.
 */
namespace Dallanix.Elasticsearch
{
    public enum ProductTypes
    {
    }
}

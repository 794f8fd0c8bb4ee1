/*
 * And is 0 and Or is 1, so an unset operator is And.
 */
namespace Dallanix.Elasticsearch
{
    public enum PredicateOperator
    {
        And,
        Or
    }
}

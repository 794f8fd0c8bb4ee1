/*
 * Declares an enum with no named members; its default value is 0.
 */
namespace Dallanix.Elasticsearch
{
    public enum BankAccountType
    {
    }
}

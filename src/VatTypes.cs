/*
 * Enum with no members, so every value is a cast integer, defaulting to 0.
 */
namespace Dallanix.Elasticsearch
{
    public enum VatTypes
    {
    }
}

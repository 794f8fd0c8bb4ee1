/*
 * Five named values, numbered 0 to 4 in order; ALL is the default.
 */
namespace Dallanix.Elasticsearch
{
    public enum ContactTypes
    {
        ALL,
        PERSON,
        BOTH,
        SUPPLIER,
        SHIP_FROM
    }
}

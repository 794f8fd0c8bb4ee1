/*
 * A one-member enum; All is 0 and so the default value.
 */
namespace Dallanix.Elasticsearch
{
    public enum ContactGroups
    {
        All
    }
}

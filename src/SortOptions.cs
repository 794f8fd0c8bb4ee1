/*
 * Pairs a field name with an OrderBy, which defaults to ASCENDING.
 */
namespace Dallanix.Elasticsearch
{
    public class SortOptions
    {
        public string name { get; set; }
        public OrderBy sortOrder { get; set; }
    }
}

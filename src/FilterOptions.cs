/*
 * Holds a column name and value as strings plus a PredicateOperator, And by default.
 */
namespace Dallanix.Elasticsearch
{
    public class FilterOptions
    {
        public string ColumnName { get; set; }
        public string ColumnValue { get; set; }
        public PredicateOperator ColumnPredicateOperator { get; set; }
    }
}

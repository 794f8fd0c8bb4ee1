using System.Collections.Generic;

namespace Dallanix.Elasticsearch
{
    /// <summary>
    /// Sorting, filtering and paging of a list or search; SortBy and Filter start empty.
    /// </summary>
    public class SimpleQuery
    {
        public SimpleQuery()
        {
            SortBy = new List<SortOptions>();
            Filter = new List<FilterOptions>();
        }

        public List<SortOptions> SortBy { get; set; }
        public List<FilterOptions> Filter { get; set; }
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
    }
}

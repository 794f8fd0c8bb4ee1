/*
 * Extends the generic handler with product lookups by name or code and partial updates for chart
 * of account, unit, category, stock on hand and brought forward. SearchProduct returns
 * ProductESModel rather than T, with a default limit of 250.
 */
using Dallanix.Elasticsearch.Models;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch.Interfaces
{
    public interface IProductESHandler<T> : IESHandler<T>
      where T : ESModel
    {
        T Find(string name);

        List<T> Find(IEnumerable<string> name);
        T FindCode(string productCode);
        List<T> FindCode(IEnumerable<string> productCode);
        bool UpdateChart(ChartOfAccountESModel model);

        bool UpdateUnit(ItemOptionESModel model);

        bool UpdateCategory(ItemOptionESModel model);

        bool UpdateStockOnHand(List<StockCardESModel> stockOnHands);
        bool UpdateBroughtForward(BroughtForwardESModel broughtForward);
        List<ProductESModel> SearchProduct(string query = null, int limit = 250);
    }
}

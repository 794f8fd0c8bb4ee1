/*
 * Stock card record pairing a product ID with its remaining quantity as a decimal.
 */
using Nest;

namespace Dallanix.Elasticsearch.Models
{ 
    public class StockCardESModel
    {
        public long ProductId { get; set; }
        public decimal Remaining { get; set; }
        public StockCardESModel() : base()
        {

        }
    }

}

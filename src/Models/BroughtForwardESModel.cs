/*
 * Stock card record that adds an optional brought-forward date to the inherited product and
 * remaining quantity.
 */
using Nest;
using System;

namespace Dallanix.Elasticsearch.Models
{
    public class BroughtForwardESModel : StockCardESModel
    {
        public DateTime? BroughtForwardOn { get; set; }
        public BroughtForwardESModel() : base()
        {

        }
    }

}

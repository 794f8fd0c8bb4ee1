/*
 * Holds one product record in the JSON shape used for a search index. It carries buy and sell
 * pricing, units, chart of account and category sub-objects, stock flags and search suggestions.
 * It extends ESModel for the string Id and adds CompanyId for the owner. Only the fields marked
 * with NullValueHandling.Include always appear as explicit nulls; the rest follow the serializer
 * settings. GetIndexPath gives the same company-id text as the contact model.
 */
using Dallanix.Elasticsearch.Interfaces.Models;
using Dallanix.Elasticsearch.Models;
using System;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch
{
    public class ProductESModel : ESModel, IESModel
    {
        /// <summary>
        /// The constructor sets nothing, so Suggestions and the sub-objects start as null and
        /// StockOnHand starts at 0.
        /// </summary>
        public ProductESModel() : base()
        { }

        [Newtonsoft.Json.JsonProperty("companyId")]
        public long CompanyId { get; set; }

        [Newtonsoft.Json.JsonProperty("type")]
        public ProductTypes Type { get; set; }

        [Newtonsoft.Json.JsonProperty("productCode", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string ProductCode { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("nameStandard")]
        public string NameStandard { get; set; }

        [Newtonsoft.Json.JsonProperty("nameICU")]
        public string NameICU { get; set; }

        [Newtonsoft.Json.JsonProperty("barCode", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string BarCode { get; set; }

        /// <summary>
        /// The buy-side VAT type and prices are nullable, so a product with no purchase price
        /// stores null. The sell-side fields below are non-nullable and store 0 or the enum default
        /// instead.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("buyVatType", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public VatTypes? BuyVatType { get; set; }

        [Newtonsoft.Json.JsonProperty("buyPrice")]
        public decimal? BuyPrice { get; set; }

        [Newtonsoft.Json.JsonProperty("buyPriceWithVat")]
        public decimal? BuyPriceWithVat { get; set; }

        [Newtonsoft.Json.JsonProperty("buyDescription", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string BuyDescription { get; set; }

        [Newtonsoft.Json.JsonProperty("buyChartOfAccount", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ChartOfAccountESModel BuyChartOfAccount { get; set; }

        [Newtonsoft.Json.JsonProperty("buyUnit", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ItemOptionESModel BuyUnit { get; set; }

        [Newtonsoft.Json.JsonProperty("sellVatType")]
        public VatTypes SellVatType { get; set; }

        [Newtonsoft.Json.JsonProperty("sellPrice")]
        public decimal SellPrice { get; set; }

        /// <summary>
        /// SellPrice and SellPriceWithVat are stored side by side, and neither is worked out from
        /// the other here. The caller must keep them consistent with SellVatType.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sellPriceWithVat")]
        public decimal SellPriceWithVat { get; set; }

        [Newtonsoft.Json.JsonProperty("sellDescription", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string SellDescription { get; set; }

        [Newtonsoft.Json.JsonProperty("sellChartOfAccount", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ChartOfAccountESModel SellChartOfAccount { get; set; }

        [Newtonsoft.Json.JsonProperty("sellUnit", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ItemOptionESModel SellUnit { get; set; }

        [Newtonsoft.Json.JsonProperty("category", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ItemOptionESModel Category { get; set; }

        [Newtonsoft.Json.JsonProperty("productNonInventoryType", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public ProductNonInventoryType? ProductNonInventoryType { get; set; }

        [Newtonsoft.Json.JsonProperty("broughtForwardOn", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public DateTime? BroughtForwardOn { get; set; }

        [Newtonsoft.Json.JsonProperty("hasStock")]
        public bool HasStock { get; set; }

        [Newtonsoft.Json.JsonProperty("allowOverSold", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public bool AllowOverSold { get; set; }

        [Newtonsoft.Json.JsonProperty("image", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public string Image { get; set; }

        /// <summary>
        /// ResetTransactionId is nullable here but a non-nullable long on DocumentESModel, so an
        /// unset value is null for products and 0 for documents.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("resetTransactionId", NullValueHandling = Newtonsoft.Json.NullValueHandling.Include)]
        public long? ResetTransactionId { get; set; }

        [Newtonsoft.Json.JsonProperty("suggestions")]
        public List<string> Suggestions { get; set; }

        /// <summary>
        /// Being a decimal, StockOnHand keeps fractional quantities such as 2.5 exactly. It is
        /// stored as set and is not updated from HasStock or AllowOverSold.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("stockOnHand")]
        public decimal StockOnHand { get; set; }

        /// <summary>
        /// Get ES Index file path
        /// </summary>
        /// <param name="companyId">Client Owner of file index</param>
        /// <returns>Path in index catalog</returns>
        public static string GetIndexPath(long companyId)
        {
            // Returns just the id's decimal text; for example, 42 gives "42".
            return companyId.ToString();
        }
    }
}

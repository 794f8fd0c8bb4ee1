/*
 * Gives Elasticsearch access to product documents: free-text search, exact lookup by name or
 * product code, and in-place updates of denormalized data copied into each product. SearchProduct
 * picks a match-all or a phrase query from the search text. Each Update method builds an inline
 * script with named parameters and a query that selects the affected products. All of them pass
 * these to UpdateNestedObject, which runs one update-by-query, refreshes the index and logs any
 * failure. The remaining overrides supply the base handler's index type, search fields, sort order
 * and readiness check; readiness is taken from the integrity-check handler given to the
 * constructor.
 */
using Dallanix.Elasticsearch;
using System.Collections.Generic;
using Nest;
using ElasticLogger = Microsoft.Practices.EnterpriseLibrary.Logging.Logger;
using Dallanix.Elasticsearch.Interfaces;
using Newtonsoft.Json;
using System.Linq;
using System.Linq.Expressions;
using Dallanix.Elasticsearch.Models;

namespace Dallanix.Elasticsearch
{
    public class ProductESHandler : BaseESDataHandler<ProductESModel>, IProductESHandler<ProductESModel>
    {
        /// <summary>
        /// Set once by either constructor and only read by IsReady, so product readiness comes from
        /// this handler.
        /// </summary>
        private IntegrityCheckESHandler _integrityCheckESHandler;

        public ProductESHandler(IESDBContext context, IntegrityCheckESHandler integrityCheckESHandler) : base(context)
        {
            _integrityCheckESHandler = integrityCheckESHandler;
        }

        public ProductESHandler(IESDBContext context, long companyId, IntegrityCheckESHandler integrityCheckESHandler) : base(context, companyId)
        {
            _integrityCheckESHandler = integrityCheckESHandler;
        }

        protected override IndexDocumentType GetIndexType()
        {
            return IndexDocumentType.ProductEsModel;
        }

        /// <summary>
        /// Name and ProductCode are listed both as analyzed text and as their keyword sub-field,
        /// which allows partial and exact matches; BarCode is listed only in its analyzed form.
        /// </summary>
        protected override Fields GetFields()
        {
            return Infer.Fields<ProductESModel>(
                n => n.Name,
                nk => nk.Name.Suffix(SuffixKeyword),
                c => c.ProductCode,
                ck => ck.ProductCode.Suffix(SuffixKeyword),
                br => br.BarCode
            );
        }

        /// <summary>
        /// 10000 is Elasticsearch's default maximum result window, so a larger size would be
        /// rejected unless that index setting were raised.
        /// </summary>
        private int MAX_SIZE_ELASTIC = 10000;

        public List<ProductESModel> SearchProduct(string query = null, int limit = 250)
        {
            // Only a limit of exactly 0 means "as many as allowed" and becomes 10000; every other
            // value, such as the default 250, goes to Size unchanged.
            if(limit == 0)
            {
                limit = MAX_SIZE_ELASTIC;
            }
            ISearchResponse<ProductESModel> search;
            // IsNullOrWhiteSpace already covers the empty case, so null, "" and "   " all take the
            // match-all branch.
            if (string.IsNullOrEmpty(query) || string.IsNullOrWhiteSpace(query))
            {
                // With no search text, the first `limit` products are returned in name order;
                // TrackScores still computes scores even though the results are sorted by field.
                search = _db.Search<ProductESModel>(s => s
                        .Index(GetIndexPath())
                        .MatchAll()
                        .Size(limit)
                        .TrackScores()
                        .Sort(sort => sort.Ascending("name.keyword"))
                );
            }
            else
            {
                // A phrase multi-match needs the query's terms to appear next to each other and in
                // the same order within one field. For example, "red pen" matches a name
                // containing "red pen" but not one containing "pen red". Field names are given
                // here as strings, including nameStandard and nameICU, which GetFields does not
                // list.
                search = _db.Search<ProductESModel>(s => s
                        .Index(GetIndexPath())
                        .Query(q => q
                            .MultiMatch(m => m
                                .Fields(fd => fd.Fields("productCode", "productCode.keyword", "name", "nameStandard", "nameICU", "barCode", "barCode.keyword"))
                                .Query(query)
                                .Type(TextQueryType.Phrase)))
                        .Size(limit)
                        .Sort(sort => sort.Ascending("name.keyword"))
                );
            }

            List<ProductESModel> models = new List<ProductESModel>();
            // An invalid response is logged and yields an empty list, so callers see the same
            // result for a failed search and for no hits.
            if (search.IsValid)
            {
                models = search.Documents.ToList();
            }
            else
            {
                ElasticLogger.Write(search.DebugInformation);
            }
            return models;

        }

        /// <summary>
        /// Wraps the single name in a one-item list; the result is the first match, or null when
        /// nothing matches.
        /// </summary>
        public ProductESModel Find(string name)
        {
            IEnumerable<string> names = new List<string>() { name };
            return Find(names).FirstOrDefault();
        }

        public List<ProductESModel> Find(IEnumerable<string> name)
        {
            // Selects the keyword sub-field of Name as the field to match on, rather than the
            // analyzed text.
            return Find(name, c => c.Name.Suffix(SuffixKeyword));
        }

        public ProductESModel FindCode(string productCode)
        {
            IEnumerable<string> productCodes = new List<string>() { productCode };
            return FindCode(productCodes).FirstOrDefault();
        }

        public List<ProductESModel> FindCode(IEnumerable<string> productCode)
        {
            // Same as the name lookup, but matches on the keyword sub-field of ProductCode.
            return Find(productCode, c => c.ProductCode.Suffix(SuffixKeyword));
        }

        //UPDATE

        public virtual bool UpdateChart(ChartOfAccountESModel model)
        {
            // A product can reference the same chart of accounts on both its sell and buy side, so
            // each copy is checked separately and both can be updated in one pass. The null checks
            // cover products that have only one of them.
            string scriptStr = @"def sellChart = ctx._source.sellChartOfAccount;
                                def buyChart = ctx._source.buyChartOfAccount;
                                
                                if (sellChart != null && sellChart.id == params.id) {
                                    sellChart.nameLocal = params.newObject.nameLocal;
                                    sellChart.nameForeign = params.newObject.nameForeign;
                                    sellChart.code = params.newObject.code}
                                if (buyChart != null && buyChart.id == params.id){
                                    buyChart.nameLocal = params.newObject.nameLocal;
                                    buyChart.nameForeign = params.newObject.nameForeign; 
                                    buyChart.code = params.newObject.code;}";

            // The values travel as script parameters rather than being pasted into the script
            // text, so the script source stays the same on every call and user text is never
            // parsed as code.
            var parameters = new Dictionary<string, object>
            {
                { "id", model.Id },
                { "newObject",  new Dictionary<string, string>
                {
                    { "nameLocal", model.NameLocal },
                    { "nameForeign", model.NameForeign },
                    { "code", model.Code }
                }}
            };
            IScript script = new InlineScript(scriptStr) { Params = parameters };
            // A bool query with only Should clauses requires at least one of them to match. This
            // selects products whose sell or buy chart has this id; the script then checks each
            // side again, because a product may match on only one.
            QueryContainer query = new BoolQuery
            {
                Should = new List<QueryContainer>
                {
                    new NestedQuery
                    {
                        Path = Infer.Field<ProductESModel>(p => p.SellChartOfAccount),
                        Query = new TermQuery
                        {
                            Field = Infer.Field<ProductESModel>(p => p.SellChartOfAccount.Id),
                            Value = model.Id
                        }
                    },
                    new NestedQuery
                    {
                        Path = Infer.Field<ProductESModel>(p => p.BuyChartOfAccount),
                        Query = new TermQuery
                        {
                            Field = Infer.Field<ProductESModel>(p => p.BuyChartOfAccount.Id),
                            Value = model.Id
                        }
                    }
                }
            };

            // The "coa" tag only labels the log entry if the update fails.
            return UpdateNestedObject(script, query,"coa");
        }

        public virtual bool UpdateUnit(ItemOptionESModel model)
        {
            // Mirrors UpdateChart for units, but copies only the name into the matching sell or
            // buy unit.
            string scriptStr = @"def sellUnit = ctx._source.sellUnit;
                                def buyUnit = ctx._source.buyUnit;
                                
                                if (sellUnit != null && sellUnit.id == params.id) {
                                    sellUnit.name = params.name;
                                }
                                if (buyUnit != null && buyUnit.id == params.id){
                                    buyUnit.name = params.name;
                                }";
            var parameters = new Dictionary<string, object>
            {
                { "id", model.Id },
                { "name", model.Name }
            };
            IScript script = new InlineScript(scriptStr) { Params = parameters };
            QueryContainer query = new BoolQuery
            {
                Should = new List<QueryContainer>
                {
                    new NestedQuery
                    {
                        Path = Infer.Field<ProductESModel>(p => p.SellUnit),
                        Query = new TermQuery
                        {
                            Field = Infer.Field<ProductESModel>(p => p.SellUnit.Id),
                            Value = model.Id
                        }
                    },
                    new NestedQuery
                    {
                        Path = Infer.Field<ProductESModel>(p => p.BuyUnit),
                        Query = new TermQuery
                        {
                            Field = Infer.Field<ProductESModel>(p => p.BuyUnit.Id),
                            Value = model.Id
                        }
                    }
                }
            };

            return UpdateNestedObject(script, query);
        }

        public virtual bool UpdateCategory(ItemOptionESModel model)
        {
            // This script has no null check on category, unlike the chart and unit scripts. It
            // relies on the nested query below, which only selects products whose category has
            // this id.
            string scriptStr = @"if (ctx._source.category.id == params.id) {
                                    ctx._source.category.name = params.name;
                                }";
            var parameters = new Dictionary<string, object>
            {
                { "id", model.Id },
                { "name", model.Name }
            };
            IScript script = new InlineScript(scriptStr) { Params = parameters };
            QueryContainer query = new NestedQuery
            {
                Path = Infer.Field<ProductESModel>(p => p.Category),
                Query = new TermQuery
                {
                    Field = Infer.Field<ProductESModel>(p => p.Category.Id),
                    Value = model.Id
                }
            };
            return UpdateNestedObject(script, query);
        }

        /// <summary>
        /// Runs one update-by-query per stock entry and keeps going after a failure. The result is
        /// false if any entry failed and true for an empty list.
        /// </summary>
        public virtual bool UpdateStockOnHand(List<StockCardESModel> stockOnHands)
        {
            var result = true;
            foreach(var stockOnHand in stockOnHands)
            {
                // Overwrites the stored stockOnHand with Remaining; it does not add to the
                // existing value.
                string scriptStr = @"ctx._source.stockOnHand = params.stockOnHand";
                var parameters = new Dictionary<string, object>
                {
                    { "stockOnHand", stockOnHand.Remaining }
                };
                IScript script = new InlineScript(scriptStr) { Params = parameters };
                // Id is a top-level field, so a plain term query selects the single product
                // without a nested wrapper.
                QueryContainer query = new TermQuery
                {
                    Field = Infer.Field<ProductESModel>(p => p.Id),
                    Value = stockOnHand.ProductId
                };
                if (!UpdateNestedObject(script, query, "stock"))
                {
                    result = false;
                }
            }
            return result;
        }

        public virtual bool UpdateBroughtForward(BroughtForwardESModel broughtForward)
        {
            var result = true;
            // Both fields are set in one script, so stock and its brought-forward date change
            // together in a single update.
            string scriptStr = @"ctx._source.stockOnHand = params.stockOnHand; ctx._source.broughtForwardOn = params.broughtForwardOn";
            var parameters = new Dictionary<string, object>
            {
                { "stockOnHand", broughtForward.Remaining },
                { "broughtForwardOn", broughtForward.BroughtForwardOn }
            };
            IScript script = new InlineScript(scriptStr) { Params = parameters };
            QueryContainer query = new TermQuery
            {
                Field = Infer.Field<ProductESModel>(p => p.Id),
                Value = broughtForward.ProductId
            };
            // The "UpdateBroughtForward" tag only labels the failure log entry.
            if (!UpdateNestedObject(script, query, "UpdateBroughtForward"))
            {
                result = false;
            }
            return result;
        }


        protected virtual bool UpdateNestedObject(IScript script, QueryContainer query,string type = "")
        {
            // Refresh = true refreshes the index after the update, so the next search already sees
            // the changed documents; each call pays the cost of that refresh.
            var request = new UpdateByQueryRequest(GetIndexPath(), typeof(ProductESModel))
            {
                Script = script,
                Query = query,
                Refresh = true,
            };
            var response = _db.UpdateByQuery(request);
            if (!response.IsValid)
            {
                // The log line joins the server's debug text, the caller's tag and the query
                // serialized to JSON, so a failure can be traced to the update that caused it.
                ElasticLogger.Write(response.DebugInformation + " " + type + " " + JsonConvert.SerializeObject(query));
            }
            return response.IsValid;
        }

        
        /// <summary>
        /// Sort names are matched without regard to case, and unknown names are skipped. If no
        /// usable sort is left, sorting falls back to name ascending. For example, [{SellPrice,
        /// DESCENDING}, {foo, ASCENDING}] gives a single sort on sellPrice descending.
        /// </summary>
        protected override IList<ISort> GetSortQuery(IEnumerable<SortOptions> sorts)
        {
            IList<ISort> sortList = new List<ISort>();
            foreach (var sort in sorts)
            {
                // Any order other than ASCENDING, including an unset value, sorts descending.
                var sortOrder = sort.sortOrder == OrderBy.ASCENDING ? SortOrder.Ascending : SortOrder.Descending;
                Field field = null;
                switch (sort.name.ToLower())
                {
                    case "name":
                        // Sorting on the keyword sub-field orders by the whole untokenized name
                        // rather than by the analyzed terms.
                        field = Infer.Field<ProductESModel>(c => c.Name.Suffix(SuffixKeyword));
                        break;
                    case "code":
                        field = Infer.Field<ProductESModel>(c => c.ProductCode.Suffix(SuffixKeyword));
                        break;
                    case "sellprice":
                        field = Infer.Field<ProductESModel>(c => c.SellPrice);
                        break;
                }
                if(field != null)
                {
                    sortList.Add(new SortField { Field = field, Order = sortOrder });
                }
            }
            if(sortList.Count == 0)
            {
                sortList.Add(new SortField { Field = Infer.Field<ProductESModel>(c => c.Name.Suffix(SuffixKeyword)), Order = SortOrder.Ascending });
            }
            return sortList;
        }

        protected override QueryContainer GetFilterQuery(IEnumerable<FilterOptions> filters)
        {
            return null;
        }

        protected override bool IsReady()
        {
            // Product operations in the base handler are gated on this integrity check rather than
            // on a check of its own.
            return _integrityCheckESHandler.IsProductReady();
        }
    }
}

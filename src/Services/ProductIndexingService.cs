/*
 * Sets up a shared Elasticsearch index for product search, bulk-loads one company's products into
 * it, and writes the outcome to that company's MongoDB status record. CreateIndex must run first:
 * it creates the shared "companies" index with autocomplete analyzers if it is missing, puts the
 * product mapping on it and adds an alias named after the company ID. BulkIndex writes through
 * that alias, and its observer callbacks set the Product section of the status record.
 * MarkIndexAsDone and MarkIndexAsError set the same section directly, the latter using the
 * alias-check response that CreateIndex keeps.
 */
using Dallanix.Elasticsearch.Handlers.Mongo;
using Dallanix.Elasticsearch.Models;
using Dallanix.Elasticsearch.Models.Mongo;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dallanix.Elasticsearch.Services
{
    public class ProductIndexingService
    {
        /// <summary>
        /// The company ID serves as the alias name, the routing value, the alias filter term and
        /// the key of the status record.
        /// </summary>
        protected long _companyId;
        protected ElasticClient _client;
        private IndexQueueMongoDataHandler _queueHandler;

        public ProductIndexingService(long companyId, ElasticClient client, IndexQueueMongoDataHandler queueHandler)
        {
            _companyId = companyId;
            _client = client;
            _queueHandler = queueHandler;
        }

        //Index
        private string indexName = "companies";
        /// <summary>
        /// Field the alias filter compares with the company ID, so only documents whose companyId
        /// term equals this company's ID are visible through the alias.
        /// </summary>
        private string routeName = "companyId";
        private string typeName = "productesmodel";
        private IExistsResponse aliasExistsResponse;
        /// <summary>
        /// Returns false when any step fails: the index, the mapping, the alias check or the alias.
        /// </summary>
        public bool CreateIndex()
        {
            bool isSucceed = false;
            // The index is shared by all companies, so it is created only once; later calls go
            // straight to the mapping and alias steps.
            var res = _client.IndexExists(Indices.Index(new IndexName() { Name = indexName }));
            // If the existence check fails, isSucceed is false, so the create step is skipped and,
            // through the && below, the mapping call is never made.
            isSucceed = res.IsValid;
            if (res.IsValid && !res.Exists)
            {
                // One shard and one replica. autocomplete_filter emits front edge n-grams of 1 to
                // 20 characters, so "Milk" is indexed after lower-casing as "m", "mi", "mil",
                // "milk", while the mapping searches with "standard", so a typed "mi" matches a
                // stored gram without being split itself. thai_stop removes the built-in Thai stop
                // words; "autocomplete_thai" splits with icu_tokenizer, which needs the ICU
                // analysis plugin on the cluster.
                isSucceed = _client.CreateIndex(indexName, s => s
                .Settings(settings =>
                    settings.NumberOfReplicas(1)
                    .NumberOfShards(1)
                    .Analysis(az => az
                        .TokenFilters(tf => tf
                            .EdgeNGram("autocomplete_filter",
                                se => se
                                .MinGram(1)
                                .MaxGram(20)
                                .Side(EdgeNGramSide.Front)
                            )
                            .Stop("thai_stop",
                                se => se
                                .StopWords("_thai_")
                                .RemoveTrailing(false)
                            )
                        )
                        .Analyzers(aa => aa
                            .Custom("autocomplete",
                                se => se
                              .Tokenizer("standard")
                              .Filters(
                                 "lowercase",
                                 "autocomplete_filter",
                                 "thai_stop"
                              )
                            )
                            .Custom("autocomplete_thai",
                                se => se
                               .Tokenizer("icu_tokenizer")
                               .Filters(
                                  "lowercase",
                                  "autocomplete_filter",
                                  "thai_stop"
                               )
                             )
                        )
                     )
                  )
            ).IsValid;

            }
            // The shared index may come from another service, so this type's mapping is put on it
            // whichever service made it.
            isSucceed = isSucceed && _client.Map<ProductESModel>(m => m
                    .Index(indexName)
                    .AllField(af => af
                        .Enabled(true)
                        .Store(true)
                    )
                    .Properties(pe => pe
                       .Text(te => te
                        .Analyzer("autocomplete")
                        .SearchAnalyzer("standard")
                        .Name("name")
                        .Fields(fe => fe
                            .Keyword(ke => ke
                                .Name("keyword")
                            )
                        )
                        )
                       .Text(te => te
                        .Analyzer("autocomplete_thai")
                        .SearchAnalyzer("standard")
                        .Name("nameth")
                        )
                       .Completion(ce => ce
                        .Analyzer("autocomplete")
                        .SearchAnalyzer("standard")
                        .Name("suggest")
                      )
                       .Nested<ChartOfAccountESModel>(ne => ne
                        .Name("sellChartOfAccount")
                      )
                       .Nested<ChartOfAccountESModel>(ne => ne
                        .Name("buyChartOfAccount")
                      )
                       .Nested<ItemOptionESModel>(ne => ne
                        .Name("sellUnit")
                      )
                       .Nested<ItemOptionESModel>(ne => ne
                        .Name("buyUnit")
                      )
                       .Nested<ItemOptionESModel>(ne => ne
                        .Name("category")
                      )
                     )
                     .AutoMap(2)
            ).IsValid;
            // The response is kept in a field because MarkIndexAsError reads its
            // OriginalException.
            aliasExistsResponse = _client.AliasExists(s => s.Index(indexName).Name(_companyId.ToString()));
            // The &= operator does not short-circuit, so the alias check, and the alias creation
            // below, still run after an earlier step failed; the return value still reports false.
            isSucceed &= aliasExistsResponse.IsValid;
            if (aliasExistsResponse.IsValid && !aliasExistsResponse.Exists)
            {
                // Added only when missing; the alias routing sends writes and reads through it to
                // the company's shard, and its term filter limits searches through it to that
                // company's products.
                isSucceed &= _client.Alias(a => a.Add(add => add
                .Index(indexName)
                .Alias(_companyId.ToString())
                .Routing(_companyId.ToString())
                .Filter<ProductESModel>(f => f
                    .Term(t => t
                        .Field(routeName)
                        .Value(_companyId.ToString())
                    )
                )
            )).IsValid;
            }

            return isSucceed;
        }

        /// <summary>
        /// Writes through the company alias, so CreateIndex must have added it; documents go in
        /// requests of 1000, so 2500 products make three requests, and the index is refreshed once
        /// all have finished.
        /// </summary>
        public void BulkIndex(List<ProductESModel> _modelList)
        {
            // Interlocked keeps the count correct when the observer's callbacks run on several
            // threads.
            int seenPages = 0;
            // BulkAll returns an observable, and requests begin only when it is subscribed below;
            // a new CancellationToken can never be cancelled.
            var observable = _client.BulkAll(_modelList, s => s
            .Index(_companyId.ToString())
            .RefreshOnCompleted()
            .Size(1000),
            new CancellationToken()
            );
            var bulkAllObserver = new BulkAllObserver(
                onNext: (b) => Interlocked.Increment(ref seenPages),
                onError: (e) =>
                {
                    // A record in Progress becomes Error with the exception text, a record in any
                    // other state is left unchanged, and with no record a new one is saved whose
                    // Document and Contact sections hold defaults because init is null.
                    var index = _queueHandler.FindByCompanyId(_companyId);
                    if (index != null && index.Product.Status == IndexStatus.Progress)
                    {
                        index.Product.Status = IndexStatus.Error;
                        index.Product.Message = e.ToString();
                        _queueHandler.UpdateDocument(_companyId, index);
                    }
                    else if (index == null)
                    {
                        AutoIndex autoIndex = new AutoIndex() { CompanyId = _companyId, Product = new Models.Mongo.Index() { Status = IndexStatus.Error, Message = e.ToString(), CreatedOn = DateTime.Now } };
                        _queueHandler.SaveDocument(autoIndex);
                    }
                    Logger.Write(e);
                },
                onCompleted: () =>
                {
                    // On completion an existing record becomes Success; without one, a new record
                    // is saved as Success.
                    var index = _queueHandler.FindByCompanyId(_companyId);

                    if (index != null)
                    {
                        // Unlike onError, this sets Success whatever the previous status was,
                        // including Error.
                        index.Product.Status = IndexStatus.Success;
                        _queueHandler.UpdateDocument(_companyId, index);
                    }
                    else
                    {
                        AutoIndex autoIndex = new AutoIndex() { CompanyId = _companyId, Product = new Models.Mongo.Index() { Status = IndexStatus.Success, CreatedOn = DateTime.Now } };
                        _queueHandler.SaveDocument(autoIndex);
                    }
                }
            );
            // Subscribe returns straight away, so BulkIndex can return before the requests finish,
            // and the status updates come later from the callbacks.
            observable.Subscribe(bulkAllObserver);

        }

        /// <summary>
        /// Marks the product section of the found record as Success.
        /// </summary>
        public void MarkIndexAsDone()
        {
            var index = _queueHandler.FindByCompanyId(_companyId);
            // With no record nothing is saved, unlike the completion path in BulkIndex, which
            // creates one.
            if (index != null)
            {
                index.Product.Status = IndexStatus.Success;
                _queueHandler.UpdateDocument(_companyId, index);
            }
        }

        /// <summary>
        /// Reads the exception from the last alias-exists call; the message is empty if that call
        /// did not fail or CreateIndex has not run.
        /// </summary>
        public void MarkIndexAsError()
        {
            var index = _queueHandler.FindByCompanyId(_companyId);
            // Follows the same rules as BulkIndex's onError: only a Progress record becomes Error,
            // a missing record is created with an Error product section, and records in other
            // states stay unchanged.
            if (index != null && index.Product.Status == IndexStatus.Progress)
            {
                index.Product.Status = IndexStatus.Error;
                index.Product.Message = Convert.ToString(aliasExistsResponse?.OriginalException);
                _queueHandler.UpdateDocument(_companyId, index);
            }
            else if (index == null)
            {
                AutoIndex autoIndex = new AutoIndex() { CompanyId = _companyId, Product = new Models.Mongo.Index() { Status = IndexStatus.Error, Message = Convert.ToString(aliasExistsResponse?.OriginalException), CreatedOn = DateTime.Now } };
                _queueHandler.SaveDocument(autoIndex);
            }
            // Both lines are logged whichever branch ran, even when no record changed.
            Logger.Write("Some error has occured along the way");
            Logger.Write(Convert.ToString(aliasExistsResponse?.OriginalException));
        }
    }
}

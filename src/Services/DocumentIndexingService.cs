/*
 * Prepares the shared search index for document records, adds the company's filtered alias if it
 * is missing, bulk-indexes documents through that alias, and writes the result to the Document
 * section of the company's queue entry. One company id, fixed at construction, acts as the alias
 * name, the routing value and the filter term. The alias name and index are the same ones other
 * indexing services use, so whichever service runs first creates them and later runs reuse them.
 * MarkIndexAsError takes its message from the alias check response stored by CreateIndex. Status
 * moves to Error only from Progress, while completion always writes Success.
 */
using Elasticsearch.Net;
using Dallanix.Elasticsearch.Handlers.Mongo;
using Dallanix.Elasticsearch.Models.Mongo;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Dallanix.Elasticsearch.Services
{
    public class DocumentIndexingService
    {
        /// <summary>
        /// Its string form is the alias name, the routing value and the value matched by the alias
        /// filter.
        /// </summary>
        protected long _companyId;
        protected ElasticClient _client;
        /// <summary>
        /// Reads and writes the company's queue entry; only the Document section is touched here.
        /// </summary>
        private IndexQueueMongoDataHandler _queueHandler;



        /// <summary>
        /// Physical index shared by every company and record type.
        /// </summary>
        private string indexName = "companies";
        /// <summary>
        /// Field the alias filter compares with the company id.
        /// </summary>
        private string routeName = "companyId";
        private string typeName = "documentesmodel";
        private IExistsResponse aliasExistsResponse; //for error tracking aka OriginalException

        public DocumentIndexingService(long companyId, ElasticClient client, IndexQueueMongoDataHandler queueHandler)
        {
            _companyId = companyId;
            _client = client;
            _queueHandler = queueHandler;

        }

        /// <summary>
        /// True only when every step that ran returned a valid response. If the existence check is
        /// invalid, creation and mapping are skipped and the result is already false, but the alias
        /// check and any addition still run.
        /// </summary>
        public bool CreateIndex()
        {
            var indexExistsResponse = this._client.IndexExists(Nest.Indices.Index(new IndexName { Name = indexName }));
            var IsSuccess = indexExistsResponse.IsValid;

            if (indexExistsResponse.IsValid)
            {
                // The autocomplete analyzers store front edge n-grams of 1 to 20 characters, so
                // "order" becomes o, or, ord, orde, order. Searches use the standard analyzer, so
                // the query "ord" matches without being split itself.
                if (!indexExistsResponse.Exists)
                {
                    // Created only when the shared index is absent; the DocumentESModel mapping is
                    // put on it below.
                    IsSuccess = this._client.CreateIndex(indexName, s => s.Settings(settings => settings.NumberOfReplicas(1).NumberOfShards(1)
                    .Analysis(az => az.TokenFilters(tf => tf.EdgeNGram("autocomplete_filter", se => se.MinGram(1).MaxGram(20).Side(EdgeNGramSide.Front))
                                                           .Stop("thai_stop", se => se.StopWords("_thai_").RemoveTrailing(false)))
                                      .Analyzers(aa => aa.Custom("autocomplete", se => se.Tokenizer("standard")
                                                         .Filters("lowercase", "autocomplete_filter", "thai_stop"))
                                                         .Custom("autocomplete_thai", se => se.Tokenizer("icu_tokenizer").Filters("lowercase", "autocomplete_filter", "thai_stop"))))
                    )
                    ).IsValid;
                }

                // The shared index may come from another service, so this type's mapping is put
                // on it whichever service made it.
                IsSuccess = IsSuccess && this._client.Map<DocumentESModel>(m => m
                                .Index(indexName)
                                .AllField(af => af.Enabled()
                                                  .Store())
                                .Properties(pe => pe
                                    .Text(te => te.Analyzer("autocomplete")
                                                   .SearchAnalyzer("standard")
                                                   .Name("name")
                                     )
                                    .Text(te => te.Analyzer("autocomplete_thai")
                                                   .SearchAnalyzer("standard")
                                        .Name("nameth")
                                    )
                                    .Completion(ce => ce.Analyzer("autocomplete")
                                            .SearchAnalyzer("standard")
                                            .Name("suggest")
                                    )
                                .AutoMap(2))).IsValid;
            }

           

            // Kept in a field because MarkIndexAsError reads its OriginalException.
            aliasExistsResponse = _client.AliasExists(s => s.Index(indexName)
                                                          .Name(_companyId.ToString()));
            

            // A failed index or mapping step stays reported whatever the alias steps give.
            IsSuccess &= aliasExistsResponse.IsValid;

            // Alias addition is attempted only after a valid alias check.
            if (aliasExistsResponse.IsValid)
            {
                // An alias that already exists is kept unchanged. A new one filters on companyId
                // equal to this id and routes the company's reads and writes to a single shard.
                if(!aliasExistsResponse.Exists)
                {
                    IsSuccess &= _client.Alias(a => a.Add(add => add
                            .Index(indexName)
                            .Alias(_companyId.ToString())
                            .Routing(_companyId.ToString())
                            .Filter<DocumentESModel>(f => f
                                .Term(t => t.Field(new Field(routeName)).Value(_companyId.ToString()))
                            )
                        )
                    ).IsValid;
                }
            }

            return IsSuccess;
        }


        /// <summary>
        /// Basic code for bulk index?
        /// </summary>
        /// <param name="_modelList"></param>
        public void BulkIndex(List<DocumentESModel> _modelList)
        {
            // Incremented once per bulk response received in onNext, atomically.
            int seenPages = 0;

            // The target is the alias name, so its routing applies to each document. Batches hold
            // 1000 documents, so 1200 documents go as 1000 then 200. RefreshOnCompleted refreshes
            // the index after the last batch.
            BulkAllObservable<DocumentESModel> indexAll = _client.BulkAll(_modelList, s => s
                   .Index(_companyId.ToString())
                   .RefreshOnCompleted(true)
               .Size(1000)
               );


            var bulkAllObserver = new BulkAllObserver(
                onNext: (b) =>
                {
                    Interlocked.Increment(ref seenPages);
                },
                onError: (e) => {
                    // Only a Progress status is changed to Error. A Success or Error entry keeps
                    // its state, and the error is logged either way.
                    AutoIndex q = _queueHandler.FindByCompanyId(_companyId);
                    if (q != null && q.Document.Status == IndexStatus.Progress)
                    {
                        q.Document.Status = IndexStatus.Error;
                        q.Document.Message = e.ToString();
                        _queueHandler.UpdateDocument(_companyId, q);
                    }
                    else if (q == null)
                    {
                        // No queue entry exists, so a new one is saved with only a Document
                        // section in Error.
                        AutoIndex autoIndex = new AutoIndex(null) { CompanyId = _companyId, Document = new DocumentIndex(null) { Status = IndexStatus.Error, Message = e.ToString(), CreatedOn = DateTime.Now } };
                        _queueHandler.SaveDocument(autoIndex);

                    }
                    Logger.Write(e);
                },
                onCompleted: () => {
                    // Success is written regardless of the earlier status, even after an error.
                    AutoIndex q = _queueHandler.FindByCompanyId(_companyId);
                    if (q != null)
                    {
                        q.Document.Status = IndexStatus.Success;
                        _queueHandler.UpdateDocument(_companyId, q);
                    }
                    else
                    {
                        // With no queue entry, completion saves a new Success entry.
                        AutoIndex autoIndex = new AutoIndex(null) { CompanyId = _companyId, Document = new DocumentIndex(null) { Status = IndexStatus.Success, CreatedOn = DateTime.Now } };
                        _queueHandler.SaveDocument(autoIndex);
                    }
                });

            // Subscribing starts the bulk work. Status changes come from the callbacks, not from
            // this method returning.
            indexAll.Subscribe(bulkAllObserver);
        }

        /// <summary>
        /// Sets the Document status to Success on an existing entry. With no entry it writes
        /// nothing.
        /// </summary>
        public void MarkIndexAsDone()
        {
            AutoIndex q = _queueHandler.FindByCompanyId(_companyId);
            if (q != null)
            {
                q.Document.Status = IndexStatus.Success;
                _queueHandler.UpdateDocument(_companyId, q);
            }
        }

        /// <summary>
        /// Marks Error only from Progress and creates an Error entry when none exists. It logs in
        /// all cases, with the message taken from the alias check exception kept by CreateIndex.
        /// </summary>
        public void MarkIndexAsError()
        {
            AutoIndex q = _queueHandler.FindByCompanyId(_companyId);
            if(q != null && q.Document.Status == IndexStatus.Progress)
            {
                q.Document.Status = IndexStatus.Error;
                // Empty when CreateIndex has not run or its alias check carried no exception.
                q.Document.Message = Convert.ToString(aliasExistsResponse?.OriginalException);
                _queueHandler.UpdateDocument(_companyId, q);
            }
            else if(q == null)
            {
                AutoIndex autoIndex = new AutoIndex(null) { CompanyId = _companyId, Document = new DocumentIndex(null) { Status = IndexStatus.Error, Message = Convert.ToString(aliasExistsResponse?.OriginalException), CreatedOn = DateTime.Now } };
                _queueHandler.SaveDocument(autoIndex);
                
            }
            Logger.Write("Some error has occured along the way");
            Logger.Write(Convert.ToString(aliasExistsResponse?.OriginalException));
        }
    }
}

/*
 * Stores and reads one readiness record per company in the "integritycheck" Elasticsearch index,
 * holding ready flags for contacts, products and each document kind. Reads go through FindOne,
 * which fetches the document whose id is GetIndexPath(). The Get and Is*Ready methods read a flag
 * from that result and treat a missing record as not ready. The Set*Ready methods first call
 * FindOne. When nothing comes back they build a new model with Id set to the company id and index
 * it through AddAsync. Otherwise they change the stored record, either with a scripted
 * update-by-query (UpdateReadyStatus) or a partial-document update (UpdateAsync).
 */
namespace Dallanix.Elasticsearch
{
    using Nest;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Core;
    using Core.Util;
    using System.Net;
    using System.Threading;

    public class IntegrityCheckESHandler : BaseESDataHandler<IntegrityCheckESModel>
    {
        /// <summary>
        /// Every request in this class targets this index. The Get and UpdateByQuery requests also
        /// name the mapping type "integritycheckesmodel".
        /// </summary>
        private string indexName = "integritycheck";

        /// <summary>
        /// Add and Update throw while _companyId is 0, and only the other overload hands a company
        /// id to the base.
        /// </summary>
        public IntegrityCheckESHandler(IESDBContext context) : base(context)
        {
        }

        public IntegrityCheckESHandler(IESDBContext context, long companyId) : base(context, companyId)
        {
        }

        protected override IndexDocumentType GetIndexType()
        {
            return IndexDocumentType.IntegrityCheckESModel;
        }

        protected override Fields GetFields()
        {
            // Any caller that needs a field list from this handler gets NotSupportedException.
            throw new NotSupportedException();
        }

        protected override IList<ISort> GetSortQuery(IEnumerable<SortOptions> sorts)
        {
            // Returning null adds no sort to any query built from these options.
            return null;
        }

        protected override QueryContainer GetFilterQuery(IEnumerable<FilterOptions> filters)
        {
            // Returning null adds no filter clause to any query built from these options.
            return null;
        }

        /// <summary>
        /// Fetches by document _id, using GetIndexPath() as the id. Any invalid response, including
        /// a missing document, is logged and turned into null, so callers cannot tell "not stored"
        /// from "request failed".
        /// </summary>
        public IntegrityCheckESModel FindOne()
        {
            var request = new GetRequest(indexName, "integritycheckesmodel", GetIndexPath());
            var response = _db.Get<IntegrityCheckESModel>(request);

            if (response.IsValid)
            {
                return response.Source;
            }
            else
            {
                Logger.Write(response.OriginalException, "ElasticSearch");
                return null;
            }
        }

        /// <summary>
        /// Unlike FindOneById, this searches the "id" field with a match query, which analyses the
        /// text, and returns the first hit. It returns null when there are no hits or the search
        /// fails.
        /// </summary>
        public IntegrityCheckESModel Find(string id)
        {
            var response = _db.Search<IntegrityCheckESModel>(s => s
                .Index(indexName)
                .Query(q => q
                    .Match(m => m.Field("id").Query(id))));

            if (response.IsValid)
            {
                return response.Documents.FirstOrDefault();
            }
            else
            {
                Logger.Write(response.OriginalException, "ElasticSearch");
                return null;
            }
        }
        
        /// <summary>
        /// Direct get by document _id. Failures are logged and give null.
        /// </summary>
        public IntegrityCheckESModel FindOneById(string id)
        {
            var request = new GetRequest(indexName, "integritycheckesmodel", id);
            var response = _db.Get<IntegrityCheckESModel>(request);

            if (response.IsValid)
            {
                return response.Source;
            }
            else
            {
                Logger.Write(response.OriginalException, "ElasticSearch");
                return null;
            }
        }

        /// <summary>
        /// Each of these getters makes its own FindOne round trip.
        /// </summary>
        public IntegrityCheckItem GetContact()
        {
            var integrityModel = FindOne();

            if (integrityModel != null)
            {
                return integrityModel.contact;
            }
            else
            {
                return null;
            }
        }

        public IntegrityCheckItem GetProduct()
        {
            var integrityModel = FindOne();

            if (integrityModel != null)
            {
                return integrityModel.product;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the general Document entry of the record.
        /// </summary>
        public IntegrityCheckItem GetDocument(DocumentTypes documentTypes)
        {
            var integrityModel = FindOne();

            if (integrityModel != null)
            {
                return integrityModel.Document;
            }
            else
            {
                return null;
            }
        }

        public bool IsContactReady()
        {
            var contact = GetContact();

            // A missing record or a missing contact entry both count as not ready.
            return contact == null ? false : contact.ready;
        }

        public bool IsProductReady()
        {
            var product = GetProduct();

            return product == null ? false : product.ready;
        }

        /// <summary>
        /// Resolves through GetDocument, so the result is the general Document entry's flag.
        /// </summary>
        public bool IsDocumentReady(DocumentTypes documentType)
        {
            var document = GetDocument(documentType);

            return document == null ? false : document.ready;
        }

        protected override bool IsReady()
        {
            return false;
        }

        public override Task<bool> AddAsync(IntegrityCheckESModel item)
        {
            // Wraps the single item and runs Add synchronously. The returned task is already
            // completed with what Add returned.
            var items = new List<IntegrityCheckESModel>(){ item };

            return Task.FromResult(Add(items));

        }

        /// <summary>
        /// Every item is sent in one IndexMany bulk request. NEST infers each document's _id from
        /// the model, by default from its Id property.
        /// </summary>
        public override bool Add(IEnumerable<IntegrityCheckESModel> items)
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            // Indexing goes ahead only when this existence request comes back valid. Otherwise the
            // method returns false without writing anything.
            var response = _db.IndexExists(Indices.Index(new IndexName() { Name = indexName }));

            var isValid = response.IsValid;

            if (isValid)
            {
                var indexResponse = _db.IndexMany<IntegrityCheckESModel>(items, new IndexName() { Name = indexName });

                if (!indexResponse.IsValid)
                {
                    // A failed bulk request is logged, and the method reports false for the whole
                    // batch.
                    Logger.Write(indexResponse.OriginalException);
                    return false;
                }

                return true;
            }

            return false;
        }

        public virtual Task<bool> UpdateAsync(IntegrityCheckESModel item)
        {
            // Runs Update synchronously. The returned task is already completed with what Update
            // returned.
            List<IntegrityCheckESModel> items = new List<IntegrityCheckESModel>() { item };

            return Task.FromResult(Update(items));
        }

        public override bool Update(IEnumerable<IntegrityCheckESModel> items)
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            var response = _db.IndexExists(Indices.Index(new IndexName() { Name = indexName }));

            var isValid = response.IsValid;

            if (isValid)
            {
                // Each item is sent as a partial document keyed by its Id; one failed update makes
                // the result false.
                foreach (var item in items)
                {
                    isValid &= _db.Update<IntegrityCheckESModel>(new UpdateRequest<IntegrityCheckESModel, IntegrityCheckESModel>(new IndexName() { Name = indexName }, typeof(IntegrityCheckESModel), new Id(item.Id))
                    {
                        Doc = item
                    }).IsValid;
                }

                return isValid;
            }

            return false;
        }

        /// <summary>
        /// Sets ready flags inside the stored record with an inline script, so only the chosen
        /// flags change and the rest of the source stays as stored. On a conflict failure the
        /// method calls itself again with retryRound + 1 until the configured limit is reached.
        /// </summary>
        public bool UpdateReadyStatus(IndexDocumentType type, bool isReady = true, bool retry = true, int retryRound = 0)
        {
            string scriptCommand = string.Empty;

            if (type == IndexDocumentType.ContactEsModel)
            {
                scriptCommand = "ctx._source.contact.ready = params.ready;";
            }
            else if (type == IndexDocumentType.ProductEsModel)
            {
                scriptCommand = "ctx._source.product.ready = params.ready;";
            }
            else if (type == IndexDocumentType.DocumentEsModel)
            {
                // The document case sets the general document flag and all eight per-kind flags to
                // the same value in one script run.
                scriptCommand = "ctx._source.document.ready = params.ready;" +
                    "ctx._source.quotation.ready = params.ready;" +
                    "ctx._source.billingNote.ready = params.ready;" +
                    "ctx._source.invoice.ready = params.ready;" +
                    "ctx._source.receipt.ready = params.ready;" +
                    "ctx._source.purchaseOrder.ready = params.ready;" +
                    "ctx._source.purchase.ready = params.ready;" +
                    "ctx._source.creditNote.ready = params.ready;" +
                    "ctx._source.debitNote.ready = params.ready;";
            }
            else
            {
                // Any other type is rejected before a request is sent.
                Logger.Write("Invalid index document type on update status");
                return false;
            }

            var updateRequest = new UpdateByQueryRequest(indexName, "integritycheckesmodel")
            {
                Script = new InlineScript(scriptCommand)
                {
                    Params = new Dictionary<string, object> {
                        { "ready", isReady }
                    },
                },
                Query = new TermQuery
                {
                    Field = "id",
                    Value = GetIndexPath()
                }
            };

            var response = _db.UpdateByQuery(updateRequest);

            if (!response.IsValid)
            {
                Logger.Write(response.DebugInformation);

                // Both retry settings are read only on the failure path. int.Parse throws if a
                // value is not an integer.
                var maxRetryRound = int.Parse(ConfigurationManager.GetAppSetting("integrityRetryLimit"));

                // Retries happen only when the request failed with HTTP 409 Conflict. Example with
                // integrityRetryLimit 3: rounds 0, 1 and 2 each retry after a conflict, the call
                // at round 3 stops, and the method returns false, so there are at most four
                // attempts.
                if (retry && retryRound < maxRetryRound
                    && ((response.OriginalException as WebException)?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Conflict)
                {
                    retryRound++;

                    Logger.Write("Retry " + _companyId + " : " + type + " " + retryRound + "/" + maxRetryRound);


                    // Thread.Sleep takes milliseconds, so integrityRetryDelay is read as a
                    // millisecond delay that blocks the calling thread.
                    Thread.Sleep(int.Parse(ConfigurationManager.GetAppSetting("integrityRetryDelay")));


                    // Passing true keeps retrying enabled for the next round, and the recursive
                    // result becomes this call's result.
                    return UpdateReadyStatus(type, isReady, true, retryRound);
                }
            }

            // A non-conflict failure, or a request made with retry set to false, returns false
            // after one attempt.
            return response.IsValid;
        }
        
        public void SetContactReady(bool isReady = true)
        {
            // FindOne returns null both for a missing record and for a failed read. In either case
            // a new record is created and indexed.
            var entity = FindOne();

            if (entity == null)
            {
                entity = new IntegrityCheckESModel();
                entity.CompanyId = _companyId;
                // The new record's Id is the company id as text, while FindOne looks records up by
                // GetIndexPath().
                entity.Id = _companyId.ToString();
                // This assignment needs a new IntegrityCheckESModel to already hold a contact
                // entry.
                entity.contact.ready = isReady;

                // AddAsync runs Add synchronously, so the write has finished before the log line
                // below. Its true or false result is not checked here.
                AddAsync(entity);

                Logger.Write(string.Format("Company : {0} IntegrityCheckESModel is null", _companyId));
            }
            else
            {
                // The existing record is changed in place by script, so only the contact flag
                // changes.
                UpdateReadyStatus(IndexDocumentType.ContactEsModel, isReady);
            }
        }
        public void SetProductReady(bool isReady = true)
        {
            var entity = FindOne();

            if (entity == null)
            {
                entity = new IntegrityCheckESModel();
                entity.CompanyId = _companyId;
                entity.Id = _companyId.ToString();
                // This assignment needs a new model to already hold a product entry.
                entity.product.ready = isReady;

                AddAsync(entity);

                Logger.Write(string.Format("Company : {0} IntegrityCheckESModel is null", _companyId));
            }
            else
            {
                // Only the product flag changes in the stored record.
                UpdateReadyStatus(IndexDocumentType.ProductEsModel, isReady);
            }
        }

        public async Task SetAllDocumentsReadyAsync (bool isReady = true)
        {
            var integrityCheckModel = FindOne();

            if (integrityCheckModel == null)
            {
                integrityCheckModel = new IntegrityCheckESModel();
                integrityCheckModel.CompanyId = _companyId;
                integrityCheckModel.Id = _companyId.ToString();
                // On the create path the same nine flags are set as the document script in
                // UpdateReadyStatus sets.
                integrityCheckModel.Document.ready = isReady;
                integrityCheckModel.quotation.ready = isReady;
                integrityCheckModel.billingNote.ready = isReady;
                integrityCheckModel.invoice.ready = isReady;
                integrityCheckModel.receipt.ready = isReady;
                integrityCheckModel.purchaseOrder.ready = isReady;
                integrityCheckModel.purchase.ready = isReady;
                integrityCheckModel.creditNote.ready = isReady;
                integrityCheckModel.debitNote.ready = isReady;

                // The awaited task is already complete, because AddAsync runs Add synchronously.
                await AddAsync(integrityCheckModel);

                Logger.Write(string.Format("Company : {0} IntegrityCheckESModel is null", _companyId));
            }
            else
            {
                // One script request updates all nine document flags together.
                UpdateReadyStatus(IndexDocumentType.DocumentEsModel, isReady);
            }
        }
        public void SetDocumentReady(DocumentTypes documentTypes, bool isReady = true)
        {
            var entity = FindOne();

            if (entity == null)
            {
                entity = new IntegrityCheckESModel();
                entity.CompanyId = _companyId;
                entity.Id = _companyId.ToString();

                // Only the flag matching documentTypes is set. A value not listed here leaves
                // every flag at the model's default, but the record is still created.
                switch (documentTypes)
                {
                    case DocumentTypes.Quotation:
                        entity.quotation.ready = isReady;
                        break;
                    case DocumentTypes.BillingNote:
                        entity.billingNote.ready = isReady;
                        break;
                    case DocumentTypes.Invoice:
                        entity.invoice.ready = isReady;
                        break;
                    case DocumentTypes.Receipt:
                        entity.receipt.ready = isReady;
                        break;
                    case DocumentTypes.PurchaseOrder:
                        entity.purchaseOrder.ready = isReady;
                        break;
                    case DocumentTypes.Purchase:
                        entity.purchase.ready = isReady;
                        break;
                    case DocumentTypes.CreditNote:
                        entity.creditNote.ready = isReady;
                        break;
                    case DocumentTypes.DebitNote:
                        entity.debitNote.ready = isReady;
                        break;
                }

                AddAsync(entity);
            }
            else
            {
                // On an existing record the chosen flag is changed on the fetched copy.
                switch (documentTypes)
                {
                    case DocumentTypes.Quotation:
                        entity.quotation.ready = isReady;
                        break;
                    case DocumentTypes.BillingNote:
                        entity.billingNote.ready = isReady;
                        break;
                    case DocumentTypes.Invoice:
                        entity.invoice.ready = isReady;
                        break;
                    case DocumentTypes.Receipt:
                        entity.receipt.ready = isReady;
                        break;
                    case DocumentTypes.PurchaseOrder:
                        entity.purchaseOrder.ready = isReady;
                        break;
                    case DocumentTypes.Purchase:
                        entity.purchase.ready = isReady;
                        break;
                    case DocumentTypes.CreditNote:
                        entity.creditNote.ready = isReady;
                        break;
                    case DocumentTypes.DebitNote:
                        entity.debitNote.ready = isReady;
                        break;
                }

                // The whole fetched model is sent as a partial document under its Id, so every
                // field read by FindOne is written back along with the changed flag. UpdateAsync
                // runs Update synchronously before returning.
                UpdateAsync(entity);
            }
        }
        
    }
}

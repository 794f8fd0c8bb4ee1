/*
 * Stores and queries per-company document models in Elasticsearch: deletes them by type and id,
 * searches them by serial or by chosen fields, fetches one by a composite id, and keeps two-way
 * reference lists between documents in step. Deletes go through an alias named after the company
 * id, created on demand with routing and a companyId filter. Linking and unlinking read each
 * counterpart with FindByDocumentId and save it with the base Update, but change the passed
 * document only in memory. The base members that take no document type throw, which steers callers
 * to the overloads that do. Readiness requires the alias, the type and the integrity-check
 * handler's answer for the document type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dallanix.Elasticsearch.Interfaces;
using Dallanix.Elasticsearch.Models;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Nest;
using Newtonsoft.Json;

namespace Dallanix.Elasticsearch
{
    public class DocumentESHandler : BaseESDataHandler<DocumentESModel>, IDocumentESHandler<DocumentESModel>
    {
        /// <summary>
        /// This is consulted only by IsReady(DocumentTypes), so it decides readiness per document
        /// type.
        /// </summary>
        private IntegrityCheckESHandler _integrityCheckESHandler;
        public DocumentESHandler(IESDBContext context, IntegrityCheckESHandler integrityCheckESHandler) : base(context)
        {
            this._integrityCheckESHandler = integrityCheckESHandler;
        }

        public DocumentESHandler(IESDBContext context, long companyId, IntegrityCheckESHandler integrityCheckESHandler) : base(context, companyId)
        {
            this._integrityCheckESHandler = integrityCheckESHandler;
        }

        protected override IndexDocumentType GetIndexType()
        {
            return IndexDocumentType.DocumentEsModel;
        }

        /// <summary>
        /// Field selection isn't offered for documents, so asking for it throws rather than
        /// returning an empty set.
        /// </summary>
        protected override Fields GetFields()
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// A single id is wrapped in a one-item list, so both overloads share one delete path.
        /// </summary>
        public virtual async Task<bool> DeleteAsync(DocumentTypes documentTypes, Int64 id)
        {
            return await DeleteAsync(documentTypes, new List<Int64>() { id });
        }

        public virtual async Task<bool> DeleteAsync(DocumentTypes documentTypes, IEnumerable<Int64> id)
        {
            // The synchronous Delete runs on a thread-pool thread, so its exceptions, such as the
            // zero company id, surface only when the task is awaited.
            return await Task.Run(() => Delete(documentTypes, id));
        }

        protected virtual bool Delete(DocumentTypes documentTypes, IEnumerable<Int64> id)
        {
            // The alias name, its routing and its filter all come from the company id, so a delete
            // without a company scope is refused.
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            // A null or empty id list counts as success without contacting the cluster.
            if (id == null || id.Count() == 0)
            {
                return true;
            }

            var isCreatedAlias = false;

            //1.Check if alias(by companyId) exists
            var response = this._db.AliasExists(s => s.Name(this._companyId.ToString()));

            //2. if not create a new Alias to that company shard
            isCreatedAlias = response.IsValid;
            // The alias is added only when the exists call succeeded and reported it missing. If
            // the exists call itself fails, isCreatedAlias stays false and nothing is deleted.
            if (response.IsValid && !response.Exists)
            {
                isCreatedAlias = this._db.Alias(a => a.Add(add => add.Index("companies")
                .Alias(this._companyId.ToString()).Routing(this._companyId.ToString())
                .Filter<DocumentESModel>(f => f.Term(t => t.Field(new Field("companyId")).Value(this._companyId.ToString())))
                )).IsValid;
            }

            if (isCreatedAlias)
            {
                var dbrequest = new DeleteByQueryRequest(GetIndexPath(), typeof(DocumentESModel));

                // Both terms must match. For example, a type whose value is 3 with ids [10, 11]
                // deletes documents whose documentType is "3" and whose documentId is "10" or
                // "11".
                dbrequest.Query = new BoolQuery()
                {
                    Must = new QueryContainer[]
                     {
                        new TermQuery()
                        {
                            Field = Infer.Field<DocumentESModel>(c=>c.DocumentType),
                            Value = ((int)documentTypes).ToString()
                        },
                        new TermsQuery()
                        {
                            Field = Infer.Field<DocumentESModel>(c=>c.DocumentId),
                            Terms = id.Select(s=>s.ToString()).ToList()
                        }

                     }
                };

                var deleteResponse = this._db.DeleteByQuery(dbrequest);

                // A failed delete is logged with the client's debug information and reported as
                // false rather than thrown.
                if (!deleteResponse.IsValid)
                {
                    Logger.Write("Elastic search Delete item error: " + deleteResponse.DebugInformation);
                }
                return deleteResponse.IsValid;
            }
            return false;
        }

        /// <summary>
        /// Document ids are only unique within a type, as the composite id in FindByDocumentId
        /// shows, so a delete by ids alone is refused.
        /// </summary>
        protected override bool Delete(IEnumerable<long> id)
        {
            throw new Exception("Delete document, please use 'DeleteAsync(DocumentTypes documentTypes, long id)' or ' DeleteAsync(DocumentTypes documentTypes, IEnumerable<long> id)'");
        }
        public List<DocumentESModel> Search(SimpleESDocumentQuery docQuery)
        {
            ISearchResponse<DocumentESModel> response;
            // With no fields chosen, this does a contains-style wildcard match on documentSerial.
            // Results are sorted by score, and an unset page size takes the default page size.
            if (docQuery.Fields == null || docQuery.Fields.Count() == 0)
            {
                response = this._db.Search<DocumentESModel>(s => s
                .Index(GetIndexPath())
                .Query(q => q.QueryString(qs => qs
                .Fields("documentSerial").Query("*" + docQuery.QueryString + "*"))
                )
                .PostFilter(pf => pf.Term("documentType", ((int)docQuery.DocumentType)))
                .Size(GetSizeQuery(docQuery))
                .TrackScores()
                .Sort(sort => sort
                        .Descending("_score")
                    )
                );

            }
            else
            {
                // With fields chosen, the terms are ORed across those fields with wildcard
                // analysis on. No size or sort is set here, so the cluster's defaults apply.
                response = this._db.Search<DocumentESModel>(s => s
                .Index(GetIndexPath())
                .Query(q => q.SimpleQueryString(qs => qs
                .DefaultOperator(Operator.Or)
                .Fields(docQuery.Fields.ToArray())
                .AnalyzeWildcard(true)
                .Query(docQuery.QueryString))
                )
                .PostFilter(pf => pf.Term("documentType", ((int)docQuery.DocumentType)))
                );
            }

            List<DocumentESModel> documentESModels = new List<DocumentESModel>();
            // A failed search is logged and yields an empty list, so callers can't tell a failure
            // from no matches.
            if (response.IsValid)
            {
                documentESModels = response.Documents.ToList();
            }
            else
            {
                Logger.Write(response.OriginalException);
            }

            return documentESModels;
        }

        public DocumentESModel FindByDocumentId(DocumentTypes type, long id)
        {
            // The id joins the type's integer value and the document id. For example, a type with
            // value 2 and id 57 gives "2_57".
            var docid = ((int)type).ToString() + "_" + id.ToString();
            var getrequest = new GetRequest(this._companyId.ToString(), IndexDocumentType.DocumentEsModel.ToString().ToLower(), docid);
            // Callers treat a null Source as a missing document.
            return this._db.Get<DocumentESModel>(getrequest).Source;
        }

        /// <summary>
        /// Each reference is added to the passed document's ReferencedByMe list, and the
        /// counterpart found by ReferenceDocumentType and ReferenceId gets it in ReferencedToMe and
        /// is saved. A missing counterpart counts as success. An empty list leaves isSuccess false,
        /// so the method returns false.
        /// </summary>
        public bool LinkDocumentESReference(ref DocumentESModel _doc, List<DocumentReferenceESModel> documentReferences)
        {
            bool isSuccess = false;
            bool isFailed = false;

            foreach (var item in documentReferences)
            {
                _doc.ReferencedByMe.Add(item);

                var _docRef = this.FindByDocumentId(item.ReferenceDocumentType, item.ReferenceId);
                if (_docRef != null)
                {
                    _docRef.ReferencedToMe.Add(item);
                    isSuccess = this.Update(_docRef);
                    // isSuccess is overwritten on every pass, so isFailed latches any earlier
                    // failed update.
                    isFailed = isFailed || !isSuccess;
                }
                else
                    isSuccess = true;

            }

            return isSuccess && !isFailed;
        }
        /// <summary>
        /// With no filter, every reference in both directions is removed. With a filter, only the
        /// references matching by DocumentReferenceComparer are removed. Counterpart documents are
        /// updated here, but the passed document is only changed in memory. A null document, or a
        /// counterpart that fails to update, returns false.
        /// </summary>
        public bool UnlinkDocumentESReference(ref DocumentESModel _doc, List<DocumentReferenceESModel> documentReferences = null)
        {
            if (_doc != null)
            {
                // The lists are copied so that the RemoveAll calls below don't change the
                // collections being enumerated.
                List<DocumentReferenceESModel> toDelete = _doc.ReferencedToMe != null ? new List<DocumentReferenceESModel>(_doc.ReferencedToMe) : new List<DocumentReferenceESModel>();
                List<DocumentReferenceESModel> toDeleteRE = _doc.ReferencedByMe != null ? new List<DocumentReferenceESModel>(_doc.ReferencedByMe) : new List<DocumentReferenceESModel>();
                bool isSuccess = true;

                //filter
                if (documentReferences != null)
                {
                    toDelete = toDelete.Intersect(documentReferences, new DocumentReferenceComparer()).ToList();
                    toDeleteRE = toDeleteRE.Intersect(documentReferences, new DocumentReferenceComparer()).ToList();
                }

                //Remove reference to document
                foreach (var refEs in toDelete)
                {
                    // Entries are removed by id alone, so every entry sharing that DocumentId or
                    // ReferenceId goes, not only the matched one.
                    _doc.ReferencedToMe.RemoveAll(r => r.DocumentId == refEs.DocumentId);
                    var _docRefTo = this.FindByDocumentId(refEs.DocumentType, refEs.DocumentId);
                    if (_docRefTo != null)
                    {
                        _docRefTo.ReferencedByMe.RemoveAll(r => r.ReferenceId == refEs.ReferenceId);
                        // Using &= keeps the result false after any failed update, while the
                        // remaining references are still processed.
                        isSuccess &= this.Update(_docRefTo);
                    }
                }

                foreach (var refEs in toDeleteRE)
                {
                    _doc.ReferencedByMe.RemoveAll(r => r.ReferenceId == refEs.ReferenceId);
                    var _docRefBy = this.FindByDocumentId(refEs.ReferenceDocumentType, refEs.ReferenceId);
                    if (_docRefBy != null)
                    {
                        _docRefBy.ReferencedToMe.RemoveAll(r => r.DocumentId == refEs.DocumentId);
                        isSuccess &= this.Update(_docRefBy);
                    }
                }

                return isSuccess;
            }
            return false;
        }

        /// <summary>
        /// Counts the company's documents of this type. A failed count rethrows the client's
        /// original exception.
        /// </summary>
        public long Count(DocumentTypes _documentTypes)
        {  
            // The term compares documentType with the enum's integer value.
            return CountRequest(new TermQuery { Field = Infer.Field<DocumentESModel>(f => f.DocumentType), Value = (int)_documentTypes });
        }

        /// <summary>
        /// Sort options are ignored for documents.
        /// </summary>
        protected override IList<ISort> GetSortQuery(IEnumerable<SortOptions> sorts)
        {
            return null;
        }

        /// <summary>
        /// Filter options are ignored for documents.
        /// </summary>
        protected override QueryContainer GetFilterQuery(IEnumerable<FilterOptions> filters)
        {
            return null;
        }

        public bool IsTakeEs(DocumentTypes _documentTypes)
        {
            //1.Check if alias(by companyId) exists
            var response = this._db.AliasExists(s => s.Name(this._companyId.ToString()));

            // A failed exists call counts the same as a missing alias.
            bool isAliasExist = response.IsValid && response.Exists;

            //2. If index exists
            bool isTypeExist = this.IsTypeExist(IndexDocumentType.DocumentEsModel);

            // Because && short-circuits, the integrity handler is asked only when both the alias
            // and the type exist.
            return isAliasExist && isTypeExist && this.IsReady(_documentTypes);
        }

        public override bool IsTakeEs()
        {
            // Readiness depends on a document type, so the untyped check is refused.
            throw new Exception("IsTakeEs document, please use 'IsTakeEs(DocumentTypes _documentTypes)'");
        }

        protected bool IsReady(DocumentTypes _documentTypes)
        {
            return this._integrityCheckESHandler.IsDocumentReady(_documentTypes);

        }

        protected override bool IsReady()
        {
            // The untyped readiness check always reports not ready.
            return false;

        }

    }


}

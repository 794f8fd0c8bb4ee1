/*
 * Stores and queries documents of one model type in Elasticsearch, scoped to a single company
 * whose numeric id names the alias every request targets. Each write first makes sure that alias
 * exists, creating it over the shared "companies" index with routing and a CompanyId filter when
 * missing, and only then sends index, update or delete requests. Reads build NEST requests from a
 * SimpleQuery: subclasses supply the filter, sort, searchable fields and type through the abstract
 * hooks, while this class adds paging and an optional query-string match. The Async variants
 * mostly wrap the synchronous methods in Task.Run.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Dallanix.Elasticsearch
{
    /// <summary>
    /// Subclasses fix the model type and supply the query pieces; the company id set at
    /// construction decides which alias all requests hit.
    /// </summary>
    public abstract class BaseESDataHandler<T> : IESHandler<T>
        where T : ESModel, IESModel
    {
        protected ElasticClient _db;
        /// <summary>
        /// Zero means no company was given, and every write, IsTakeEs and GetIndexPath throw while
        /// it stays zero; since reads build their path from GetIndexPath, they throw too.
        /// </summary>
        protected long _companyId;
        /// <summary>
        /// Appended to the Id field in delete-by-id queries, so the terms match the keyword
        /// sub-field rather than an analysed one.
        /// </summary>
        protected readonly string SuffixKeyword = "keyword";
        /// <summary>
        /// Default page length used when a SimpleQuery leaves PageSize null, both for Size and for
        /// computing the From offset.
        /// </summary>
        protected readonly int PageSize = 20;

        /// <summary>
        /// Leaves the company id at zero, so only members that never reach the company check or
        /// GetIndexPath can be used.
        /// </summary>
        public BaseESDataHandler(IESDBContext context)
        {
            _db = context.Client;
        }

        public BaseESDataHandler(IESDBContext context, long companyId)
        {
            _db = context.Client;
            _companyId = companyId;
        }

        protected abstract bool IsReady();

        protected abstract IndexDocumentType GetIndexType();
        protected abstract Fields GetFields();
        protected abstract IList<ISort> GetSortQuery(IEnumerable<SortOptions> sorts);
        protected abstract QueryContainer GetFilterQuery(IEnumerable<FilterOptions> filters);

        public virtual Task<bool> AddAsync(T item)
        {
            List<T> _items = new List<T> { item };
            return this.AddAsync(_items);
        }

        /// <summary>
        /// Runs the synchronous Add on a thread-pool thread; the caller's thread is not blocked by
        /// the HTTP calls.
        /// </summary>
        public virtual async Task<bool> AddAsync(List<T> items)
        {
            return await Task.Run(() => { return Add(items); });
        }

        public virtual bool Add(T item)
        {
            List<T> _items = new List<T> { item };
            return this.Add(_items);
        }

        public virtual bool Add(IEnumerable<T> items)
        {
            // Checked before anything else, so a missing company fails loudly instead of writing
            // to an alias named "0".
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            // An empty or null batch sends nothing and reports false, unlike Delete, which reports
            // true for an empty input.
            if (items == null || items.Count() == 0)
            {
                return false;
            }

            bool _result = false;
            // The alias named by the company id is what GetIndexPath returns, so it must exist
            // before documents can be written through it.
            IExistsResponse getAlias = _db.AliasExists(s => s.Name(_companyId.ToString()));
            _result = getAlias.IsValid;

            // A failed existence check leaves _result false and skips both creation and indexing;
            // only a valid "not found" answer leads to creating the alias.
            if (getAlias.IsValid && !getAlias.Exists)
            {
                // The alias points at the shared "companies" index, routes by company id and
                // filters on CompanyId, so documents written or read through it stay within this
                // company.
                _result = _db.Alias(a =>
                                    a.Add(add => add.Index("companies").Alias(_companyId.ToString())
                                                    .Routing(_companyId.ToString())
                                                    .Filter<T>(f => f.Term(t => t.CompanyId, _companyId.ToString())))).IsValid;
            }

            if (_result)
            {
                // A bulk failure is logged and returned as false, so true means every item was
                // indexed.
                IBulkResponse _response = _db.IndexMany<T>(items, GetIndexPath());

                if (!_response.IsValid)
                {
                    Logger.Write("Elastic Add: " + _response.DebugInformation);
                }

                return _response.IsValid;
            }

            return false;
        }

        public virtual Task<bool> UpdateAsync(T item)
        {
            List<T> _items = new List<T> { item };
            return this.UpdateAsync(_items);
        }

        public virtual async Task<bool> UpdateAsync(List<T> items)
        {
            return await Task.Run(() => { return Update(items); });
        }

        public virtual bool Update(T item)
        {
            List<T> _items = new List<T> { item };
            return this.Update(_items);
        }

        public virtual bool Update(IEnumerable<T> items)
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            if (items == null || items.Count() == 0)
            {
                return false;
            }

            bool _result = false;
            IExistsResponse getAlias = _db.AliasExists(s => s.Name(_companyId.ToString()));
            _result = getAlias.IsValid;

            if (getAlias.IsValid && !getAlias.Exists)
            {
                _result = _db.Alias(a =>
                                    a.Add(add => add.Index("companies").Alias(_companyId.ToString())
                                                    .Routing(_companyId.ToString())
                                                    .Filter<T>(f => f.Term(t => t.CompanyId, _companyId.ToString())))).IsValid;
            }

            if (_result)
            {
                // One request per item, sent in order; a failed item is logged and the loop goes
                // on, and the result turns false.
                foreach (T item in items)
                {
                    // Builds a partial update keyed by the item's Id in the company alias, sending
                    // the whole item as the doc to merge into the stored one.
                    UpdateRequest<T, T> _updateRequest = new UpdateRequest<T, T>(GetIndexPath(), typeof(T), item.Id);
                    _updateRequest.Doc = item;

                    IUpdateResponse<T> _response = _db.Update<T>(_updateRequest);
                    if (!_response.IsValid)
                    {
                        Logger.Write("elastic [Update] - Item: " + item + ", Error: " + _response.DebugInformation);
                        _result = false;
                    }
                }

                return _result;
            }

            return false;
        }


        [Obsolete("use DeleteAsync(long id)")]
        public virtual Task<bool> DeleteAsync(T item)
        {
            List<T> _items = new List<T> { item };
            return this.DeleteAsync(_items);
        }

        [Obsolete("use DeleteAsync(IEnumerable<long> id)")]
        public virtual async Task<bool> DeleteAsync(List<T> items)
        {
            // Still reachable but marked obsolete; it deletes item by item through the older
            // Delete(List<T>).
            return await Task.Run(() => Delete(items));
        }

        public virtual Task<bool> DeleteAsync(long id)
        {
            List<long> _ids = new List<long> { id };
            return this.DeleteAsync(_ids);
        }

        public virtual Task<bool> DeleteAsync(IEnumerable<long> id)
        {
            // Delete runs on the caller's thread before the task is created, so this returns an
            // already finished task rather than running in the background.
            return Task.FromResult(Delete(id));
        }

        [Obsolete("use Delete(IEnumerable<long> id)")]
        protected virtual bool Delete(List<T> items)
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            // Nothing to delete counts as success, so callers get true for an empty or null list.
            if (items == null || items.Count == 0)
            {
                return true;
            }

            bool _result = false;
            bool aliasResult = false;
            IExistsResponse getAlias = _db.AliasExists(s => s.Name(_companyId.ToString()));
            aliasResult = getAlias.IsValid;

            if (getAlias.IsValid && !getAlias.Exists)
            {
                aliasResult = _db.Alias(a =>
                                        a.Add(add => add.Index("companies").Alias(_companyId.ToString())
                                                        .Routing(_companyId.ToString())
                                                        .Filter<T>(f => f.Term(t => t.CompanyId, _companyId.ToString())))).IsValid;
            }

            if (aliasResult)
            {
                _result = true;
                foreach (T item in items)
                {
                    // Addresses each document by Id in the index named by the company id, one
                    // request per item.
                    DeleteRequest deleteRequest = new DeleteRequest(new IndexName() { Name = _companyId.ToString() }, typeof(T), item.Id);

                    // Every item is deleted; one failure makes the result false.
                    _result &= _db.Delete(deleteRequest).IsValid;
                }


                return _result;
            }

            return _result;
        }

        protected virtual bool Delete(IEnumerable<long> id)
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            // Empty or null ids report success without touching the cluster.
            if (id == null || id.Count() == 0)
            {
                return true;
            }

            bool _result = false;
            IExistsResponse getAlias = _db.AliasExists(s => s.Name(_companyId.ToString()));
            _result = getAlias.IsValid;

            if (getAlias.IsValid && !getAlias.Exists)
            {
                _result = _db.Alias(a =>
                                        a.Add(add => add.Index("companies").Alias(_companyId.ToString())
                                                        .Routing(_companyId.ToString())
                                                        .Filter<T>(f => f.Term(t => t.CompanyId, _companyId.ToString())))).IsValid;
            }

            if (_result)
            {
                // Deletes all ids in one delete-by-query; ids are sent as strings against the
                // keyword sub-field of Id, so ids 5 and 7 become the terms "5" and "7". The result
                // is only whether that one request was valid.
                DeleteByQueryRequest _deleteRequest = new DeleteByQueryRequest(GetIndexPath(), typeof(T))
                {
                    Query = new TermsQuery()
                    {
                        Field = Infer.Field<T>(c => c.Id.Suffix(this.SuffixKeyword)),
                        Terms = id.Select(s => s.ToString()).ToList()
                    }
                };

                return _db.DeleteByQuery(_deleteRequest).IsValid;
            }

            return false;
        }

        public virtual async Task<bool> DeleteIndexAsync()
        {
            return await Task.Run(() => DeleteIndex());
        }

        protected virtual bool DeleteIndex()
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            // Issues a delete-by-query for type T against the company alias rather than dropping
            // an index, and returns only whether the request was valid.
            return _db.DeleteByQuery<T>(c => c.Index(_companyId.ToString())).IsValid;
        }

        /// <summary>
        /// Combines the subclass filter with a query-string match on GetFields, then sorts and
        /// pages as GetList does; an invalid response is logged and its original exception
        /// rethrown.
        /// </summary>
        public virtual List<T> Search(string query, SimpleQuery option = null)
        {
            // A null option stands for the defaults.
            option = option ?? new SimpleQuery();
            SearchRequest<T> _request = new SearchRequest<T>(GetIndexPath())
            {
                Query = QueryContainerSearch(query, GetFields(), option),
                Sort = GetSortQuery(option.SortBy),
                From = GetFromQuery(option),
                Size = GetSizeQuery(option),
            };


            ISearchResponse<T> _result = _db.Search<T>(_request);

            List<T> _data = new List<T>();
            if (_result.IsValid)
            {
                _data = _result.Documents.ToList();
            }
            else
            {
                Logger.Write(_result.DebugInformation);
                throw _result.OriginalException;
            }

            return _data;
        }

        public virtual T Find(long id)
        {
            List<long> _ids = new List<long>() { id };
            // Returns null (the default for the class type) when the id is not found or the lookup
            // failed.
            return this.Find(_ids).FirstOrDefault();
        }

        /// <summary>
        /// Sends one get request per id in order; ids that are not found are skipped and failed
        /// lookups are only logged, so the list can be shorter than the input and follows the input
        /// order.
        /// </summary>
        public virtual List<T> Find(IEnumerable<long> ids)
        {
            List<T> _result = new List<T>();

            foreach (var item in ids)
            {
                IGetResponse<T> _response = _db.Get<T>(new GetRequest(GetIndexPath(), typeof(T), item));
                if (_response.IsValid)
                {
                    if (_response.Found)
                    {
                        _result.Add(_response.Source);
                    }
                }
                else
                {
                    Logger.Write(_response.OriginalException);
                }
            }

            return _result;
        }

        /// <summary>
        /// Matches any document whose given field equals one of the terms; an invalid response is
        /// logged but not thrown, and the documents it carries are still returned.
        /// </summary>
        protected virtual List<T> Find(IEnumerable<object> terms, Expression<Func<T, object>> field)
        {
            SearchRequest<T> _request = new SearchRequest<T>(GetIndexPath())
            {
                Query = new TermsQuery() { Field = Infer.Field<T>(field), Terms = terms }
            };
            ISearchResponse<T> _response = _db.Search<T>(_request);

            if (!_response.IsValid)
            {
                Logger.Write(_response.DebugInformation);
            }

            return _response.Documents.ToList();
        }

        public virtual long Count()
        {
            // Sends a count with no query, so it counts everything visible through the company
            // alias.
            return CountRequest(null);
        }

        public virtual long Count(SimpleQuery option = null)
        {
            // Passes null fields, so only the option's filter applies; no text query is ever added
            // here.
            QueryContainer queryContainer = QueryContainerSearch(null, null, option);
            return CountRequest(queryContainer);
        }

        public virtual long Count(string query, SimpleQuery option = null)
        {
            QueryContainer queryContainer = QueryContainerSearch(query, this.GetFields(), option);
            return CountRequest(queryContainer);
        }

        /// <summary>
        /// Shared by every Count overload; a null container counts all documents of type T, and an
        /// invalid response is logged and its original exception rethrown.
        /// </summary>
        protected virtual long CountRequest(QueryContainer queryContainer)
        {
            CountRequest _request = new CountRequest(GetIndexPath(), typeof(T))
            {
                Query = queryContainer
            };

            ICountResponse _result = _db.Count<T>(_request);
            if (_result.IsValid)
            {
                return _result.Count;
            }

            Logger.Write(_result.DebugInformation);
            throw _result.OriginalException;
        }

        /// <summary>
        /// query must not be null, since its members are read directly; unlike Search there is no
        /// text match, only the subclass filter, sort and paging.
        /// </summary>
        public virtual List<T> GetList(SimpleQuery query)
        {
            SearchRequest<T> _request = new SearchRequest<T>(GetIndexPath())
            {
                Query = GetFilterQuery(query.Filter),
                Sort = GetSortQuery(query.SortBy),
                From = GetFromQuery(query),
                Size = GetSizeQuery(query),
            };

            ISearchResponse<T> _result = _db.Search<T>(_request);

            List<T> _data = new List<T>();
            if (_result.IsValid)
            {
                _data = _result.Documents.ToList();
            }
            else
            {
                Logger.Write(_result.DebugInformation);
                throw _result.OriginalException;
            }

            return _data;
        }

        /// <summary>
        /// True only when the company alias already exists, the subclass's type exists under it and
        /// the subclass reports ready; unlike the writes, it never creates the alias.
        /// </summary>
        public virtual bool IsTakeEs()
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            IExistsResponse response = _db.AliasExists(s => s.Name(_companyId.ToString()));

            return response.IsValid && response.Exists && this.IsTypeExist(this.GetIndexType()) && this.IsReady();
        }

        public virtual string GetIndexPath()
        {
            if (_companyId == 0)
            {
                throw new Exception("Dallanix.Elasticsearch: companyid = 0");
            }

            return _companyId.ToString();
        }

        /// <summary>
        /// Converts a 1-based page number into a document offset: CurrentPage 3 with PageSize null
        /// gives (3 - 1) * 20 = 40. No page number means starting at 0.
        /// </summary>
        protected virtual int GetFromQuery(SimpleQuery option)
        {
            int _result = 0;

            if (option.CurrentPage != null)
            {
                int _pageSize = option.PageSize ?? this.PageSize;
                _result = (option.CurrentPage.Value - 1) * _pageSize;
            }

            return _result;
        }

        protected virtual int GetSizeQuery(SimpleQuery option)
        {
            int _postSize = this.PageSize;
            if (option.PageSize != null)
            {
                _postSize = option.PageSize.Value;
            }

            return _postSize;
        }

        /// <summary>
        /// Counts documents of the given type through the company alias; any count above zero means
        /// at least one exists.
        /// </summary>
        protected virtual bool IsDocumentExist(Types type)
        {
            var response =
                _db.Count<T>(
                            new CountRequest(this.GetIndexPath(), type)
                        );

            return response.Count > 0;
        }

        protected virtual bool IsTypeExist(IndexDocumentType indexDocumentType)
        {
            // The type name is the enum value's name lower-cased, so the enum members must match
            // the mapping type names apart from case.
            var request = new TypeExistsRequest(this.GetIndexPath(), indexDocumentType.ToString().ToLower());
            return _db.TypeExists(request).Exists;
        }

        /// <summary>
        /// Starts from the subclass filter for the option (an empty SimpleQuery when null) and ANDs
        /// a query-string match only when both text and fields are given; otherwise the filter
        /// alone is returned.
        /// </summary>
        QueryContainer QueryContainerSearch(string query, Fields fields, SimpleQuery option = null)
        {
            QueryContainer _queryContainer = GetFilterQuery((option ?? new SimpleQuery()).Filter);
            if (!string.IsNullOrEmpty(query) && fields != null)
            {
                _queryContainer &= new SimpleQueryStringQuery()
                {
                    Fields = fields,
                    Query = query
                };
            }

            return _queryContainer;
        }

        /// <summary>
        /// Only drops the reference to the client; the client itself is not disposed here.
        /// </summary>
        public virtual void Dispose()
        {
            _db = null;
        }
    }
}

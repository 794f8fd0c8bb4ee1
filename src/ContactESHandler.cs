/*
 * Reads and updates contact documents in one Elasticsearch index through NEST. It covers name and
 * code lookups, type-filtered searches for select boxes and expense screens, a duplicate check,
 * fetch by id, and a script update of a contact's media list. Each search method written here
 * sends its request to GetIndexPath() through _db. On an invalid response it logs the exception
 * and returns an empty list. Sorting and filtering for the base class's listings come from the
 * GetSortQuery and GetFilterQuery overrides. Readiness is read from, and written to, the
 * integrity-check handler held in _integrityCheckESHandler.
 */
using Elasticsearch.Net;
using Dallanix.Elasticsearch.Interfaces;
using Dallanix.Elasticsearch.Models;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Dallanix.Elasticsearch
{
    public class ContactESHandler : BaseESDataHandler<ContactESModel>, IContactESHandler<ContactESModel>
    {
        /// <summary>
        /// Shared integrity-check handler; IsReady reads the contact flag through it and
        /// SetContactReady writes it, so it must be non-null for either call.
        /// </summary>
        IntegrityCheckESHandler _integrityCheckESHandler;

        public ContactESHandler(IESDBContext context, IntegrityCheckESHandler integrityCheckESHandler) : base(context)
        {
            _integrityCheckESHandler = integrityCheckESHandler;
        }

        /// <summary>
        /// The company id goes to the base class, and SetContactReady later uses it as both
        /// CompanyId and Id of a newly created integrity record.
        /// </summary>
        public ContactESHandler(IESDBContext context, long companyId, IntegrityCheckESHandler integrityCheckESHandler) : base(context, companyId)
        {
            _integrityCheckESHandler = integrityCheckESHandler;
        }

        // Index type
        protected override IndexDocumentType GetIndexType()
        {
            return IndexDocumentType.ContactEsModel;
        }

        /// <summary>
        /// NameLocal and ContactCode are listed both as plain fields and with the keyword suffix,
        /// so base-class searches over these fields can hit analysed text and exact values.
        /// </summary>
        protected override Fields GetFields() => Infer.Fields<ContactESModel>(
             c => c.NameLocal,
             c => c.NameLocal.Suffix(SuffixKeyword),
             c => c.NameForeign,
             c => c.ContactCode,
             c => c.ContactCode.Suffix(SuffixKeyword),
             c => c.CompanyTaxId,
             c => c.ContactPerson,
             c => c.Email,
             c => c.Phone1,
             c => c.Branch,
             c => c.BranchCode
        );

        /// <summary>
        /// Matches the query against the nameLocal keyword sub-field; the post filter then keeps
        /// contacts whose contactType equals _type or PERSON, so the default ALL keeps stored types
        /// ALL and PERSON. At most 300 hits, sorted by name descending.
        /// </summary>
        public List<ContactESModel> Match(string query = null, ContactTypes _type = ContactTypes.ALL)
        {
            var searchResponse = _db.Search<ContactESModel>(s => s
                .Index(GetIndexPath())
                .Query(q => q
                    .Match(m => m
                            .Field("nameLocal.keyword")
                            .Query(query))
                    )
                .PostFilter(pf => pf
                    .Terms(t => t
                        .Field("contactType")
                        .Terms((long)_type, (long)ContactTypes.PERSON)
                        )
                   )

                .Size(300)
                .Sort(sort => sort.Descending("nameLocal.keyword"))
            );

            // Starting with an empty list means a failed search yields an empty result rather than
            // null, which callers can iterate without a check.
            List<ContactESModel> result = new List<ContactESModel>();
            if (searchResponse.IsValid)
            {
                result = searchResponse.Documents.ToList();
            }
            else
            {
                // Only the transport exception is logged; the response body is not.
                Logger.Write(searchResponse.OriginalException);
            }

            return result;
        }

        //For expense
        public List<ContactESModel> MatchExpense(string query = null)
        {
            // Same query shape as Match, but the type filter is fixed to BOTH, SUPPLIER and
            // SHIP_FROM, the contact kinds offered for expenses.
            var searchResponse = _db.Search<ContactESModel>(s => s
                .Index(GetIndexPath())
                .Query(q => q
                    .Match(m => m
                            .Field("nameLocal.keyword")
                            .Query(query))
                    )
                .PostFilter(pf => pf
                    .Terms(t => t
                        .Field("contactType")
                        .Terms((long)ContactTypes.BOTH, (long)ContactTypes.SUPPLIER, (long)ContactTypes.SHIP_FROM)
                        )
                   )

                .Size(300)
                .Sort(sort => sort.Descending("nameLocal.keyword"))
            );

            List<ContactESModel> result = new List<ContactESModel>();
            if (searchResponse.IsValid)
            {
                result = searchResponse.Documents.ToList();
            }
            else
            {
                Logger.Write(searchResponse.OriginalException);
            }

            return result;
        }

        /// <summary>
        /// All three Must terms have to hold. Term queries are not analysed, so the lower-cased
        /// name and code must equal the stored keyword values exactly. A null name or code throws
        /// from ToLower before any request is sent. No Size is set, so Elasticsearch's default page
        /// size applies.
        /// </summary>
        public List<ContactESModel> MatchContactDuplicate(string code, string name, string branchCode, string branchName, ContactTypes _type = ContactTypes.ALL)
        {
            // This search has no post filter; contactType is part of the query itself, so _type
            // must equal the stored value exactly (ALL matches only documents stored as ALL).
            var searchResponse = _db.Search<ContactESModel>(s => s
               .Index(GetIndexPath())
               .Query(q => q.Bool(b=>b
                    .Must(
                        m=>m.Term(t => t.Field("nameLocal.keyword").Value(name.ToLower())),
                        m => m.Term(t => t.Field("contactCode.keyword").Value(code.ToLower())),
                        m => m.Term(t => t.Field("contactType").Value((long)_type))
                    )
               ))
            );

            List<ContactESModel> result = new List<ContactESModel>();
            if (searchResponse.IsValid)
            {
                result = searchResponse.Documents.ToList();
            }
            else
            {
                Logger.Write(searchResponse.OriginalException);
            }

            return result;
        }


        // for select box
        public List<ContactESModel> SearchContact(List<ContactTypes> _types, string query = null)
        {
            // Enum values are cast to long to match the numeric contactType field used in the
            // terms filter; a null _types throws here.
            long[] typeNumbers =  _types.Select(ty => (long)ty).ToArray();

            ISearchResponse<ContactESModel> searchResponse;

            // A null, empty or whitespace-only query lists the contacts of these types.
            if (string.IsNullOrEmpty(query) || string.IsNullOrWhiteSpace(query))
            {
                // Blank input returns the first 250 contacts of the requested types in ascending
                // name order.
                searchResponse = _db.Search<ContactESModel>(s => s
                    .Index(GetIndexPath())
                    .Query(q => q
                         .MatchAll()
                         )
                    .PostFilter(pf => pf
                        .Terms(t => t.Field("contactType").Terms(typeNumbers))
                        )
                    .Size(250)
                    .Sort(sort => sort.Ascending("nameLocal.keyword"))
                );
            }
            else // full text search
            {
                // Phrase type requires the analysed query terms to appear together and in order in
                // one field. For example, "acme trading" can match a name "Acme Trading Co" but
                // not "Trading Acme". The type filter runs as a post filter after scoring. Results
                // are still sorted by name, not by relevance.
                searchResponse = _db.Search<ContactESModel>(s => s
                   .Index(GetIndexPath())
                   .Query(q => q.MultiMatch(
                       m => m.Fields(fd => fd.Fields("nameLocal", "nameLocalStandard", "nameLocalICU", "contactCode", "contactCode.keyword"))
                       .Query(query).Type(TextQueryType.Phrase))
                       )
                   .PostFilter(pf => pf.Terms(t => t.Field("contactType").Terms(typeNumbers)))
                   .Size(250)
                   .Sort(sort => sort.Ascending("nameLocal.keyword"))
               );

            }

            List<ContactESModel> result = new List<ContactESModel>();
            if (searchResponse.IsValid)
            {
                result = searchResponse.Documents.ToList();
            }
            else
            {
                Logger.Write(searchResponse.OriginalException);
            }

            return result;
        }

        //For Expense
        public List<ContactESModel> SearchExpenseContact(string query = null)
        {
            // Mirrors SearchContact with the expense type set (BOTH, SUPPLIER, SHIP_FROM) fixed, a
            // 300-hit limit and a wider field list for text search.
            ISearchResponse<ContactESModel> searchResponse;

            // As in SearchContact, a blank query lists the contacts.
            if (string.IsNullOrEmpty(query) || string.IsNullOrWhiteSpace(query))
            {
                searchResponse = _db.Search<ContactESModel>(s => s
                    .Index(GetIndexPath())
                    .Query(q => q
                         .MatchAll()
                         )
                    .PostFilter(pf => pf
                        .Terms(t => t.Field("contactType").Terms((long)ContactTypes.BOTH, (long)ContactTypes.SUPPLIER, (long)ContactTypes.SHIP_FROM))
                        )
                    .Size(300)
                    .Sort(sort => sort.Ascending("nameLocal.keyword"))
                );
            }
            else // full text search
            {
                // Besides names and code, this searches email, phone, tax id and contact person.
                // Here the results are sorted by name descending, unlike the ascending blank-query
                // branch.
                searchResponse = _db.Search<ContactESModel>(s => s
                   .Index(GetIndexPath())
                   .Query(q => q.MultiMatch(
                       m => m.Fields(fd => fd.Fields("nameLocal", "nameForeign", "email", "phone1", "companyTaxId", "contactPerson", "contactCode"))
                       .Query(query).Type(TextQueryType.Phrase))
                       )
                   .PostFilter(pf => pf.Terms(t => t.Field("contactType").Terms((long)ContactTypes.BOTH, (long)ContactTypes.SUPPLIER, (long)ContactTypes.SHIP_FROM)))
                   .Size(300)
                   .Sort(sort => sort.Descending("nameLocal.keyword"))
               );

            }

            List<ContactESModel> result = new List<ContactESModel>();
            if (searchResponse.IsValid)
            {
                result = searchResponse.Documents.ToList();
            }
            else
            {
                Logger.Write(searchResponse.OriginalException);
            }

            return result;
        }

        /// <summary>
        /// Wraps the name in a one-item list and reuses the list overload; FirstOrDefault gives
        /// null when nothing is found.
        /// </summary>
        public ContactESModel Find(string name)
        {
           List<string> nameList = new List<string>(){
                name
           };
            return Find(nameList).FirstOrDefault();
        }

        public List<ContactESModel> Find(IEnumerable<string> name)
        {
            // The keyword sub-field of NameLocal is handed to the base class Find as the field to
            // compare the names against.
            return Find(name, c=>c.NameLocal.Suffix(SuffixKeyword));
        }

        public ContactESModel FindCode(string contactCode)
        {
            List<string> codeList = new List<string>(){
                contactCode
            };
            return FindCode(codeList).FirstOrDefault();
        }

        public List<ContactESModel> FindCode(IEnumerable<string> contactCode)
        {
            // Same as the name lookup, but against the ContactCode keyword sub-field.
            return Find(contactCode, c=>c.ContactCode.Suffix(SuffixKeyword));
        }

        /// <summary>
        /// Translates caller sort options into NEST sorts by case-insensitive column name. Unknown
        /// names are skipped and a null name throws from ToLower. For example, [Email DESC, city
        /// ASC] yields one descending sort on the email keyword, and city is ignored.
        /// </summary>
        protected override IList<ISort> GetSortQuery(IEnumerable<SortOptions> sorts)
        {
            var sortOptions = new List<ISort>();

            foreach (var sort in sorts)
            {
                // Any order other than ASCENDING becomes descending.
                SortOrder sort_order = sort.sortOrder == OrderBy.ASCENDING ? SortOrder.Ascending : SortOrder.Descending;
                Field field = null;
                var sort_column_name = sort.name;

                switch (sort_column_name.ToLower())
                {
                    case "contacttype":
                        // ContactType is sorted on the field itself; the text columns below use
                        // their keyword sub-fields, which sort as whole values.
                        field = Infer.Field<ContactESModel>(c=>c.ContactType);
                        break;
                    case "namelocal":
                        field = Infer.Field<ContactESModel>(c => c.NameLocal.Suffix(SuffixKeyword));
                        break;
                    case "contactperson":
                        field = Infer.Field<ContactESModel>(c=>c.ContactPerson.Suffix(SuffixKeyword));
                        break;
                    case "phone1":
                        field = Infer.Field<ContactESModel>(c => c.Phone1.Suffix(SuffixKeyword));
                        break;
                    case "email":
                        field = Infer.Field<ContactESModel>(c => c.Email.Suffix(SuffixKeyword));
                        break;
                }

                if (field!=null)
                {
                    sortOptions.Add(new SortField { Field = field, Order = sort_order });
                }
            }

            // When no option was recognised, including an empty input, the list falls back to name
            // ascending, so the base class always receives at least one sort.
            if (sortOptions.Count == 0)
            { //default
                sortOptions.Add(new SortField { Field = Infer.Field<ContactESModel>(c => c.NameLocal.Suffix(SuffixKeyword)), Order = SortOrder.Ascending });
            }

            return sortOptions;
        }

        /// <summary>
        /// Only contacttype filters are applied; other columns are ignored. Filters combine left to
        /// right, so [SUPPLIER And, BOTH Or] becomes (SUPPLIER) OR BOTH. Operators other than And
        /// and Or add nothing.
        /// </summary>
        protected override QueryContainer GetFilterQuery(IEnumerable<FilterOptions> filters)
        {
            var querycontainer = new QueryContainer();

            foreach (var filter in filters)
            {

                var filter_column_name = filter.ColumnName;
                var filter_column_value = filter.ColumnValue;
                PredicateOperator filter_column_operator = filter.ColumnPredicateOperator;

                if (filter_column_name.ToLower().Equals("contacttype"))
                {

                    ContactTypes contactType = ContactTypes.ALL;
                    // Enum.TryParse accepts a member name or a numeric string, and a numeric
                    // string parses even if it names no member; a value that fails to parse
                    // silently drops the filter.
                    if (Enum.TryParse(filter_column_value, out contactType))
                    {
                        // The enum is stored as an int value to match the numeric contactType
                        // field.
                        var _contactTypeQuery = new TermQuery { Field = Infer.Field<ContactESModel>(c => c.ContactType), Value = (int)contactType};
                       
                        switch (filter_column_operator)
                        {
                            case PredicateOperator.Or:
                                querycontainer |= _contactTypeQuery;
                                break;
                            case PredicateOperator.And:
                                querycontainer &= _contactTypeQuery;
                                break;
                        }
                    }

                   
                }

            }

            return querycontainer;
        }

        protected override bool IsReady(){

            // Readiness for contacts lives in the integrity-check index, not in this one.
            return _integrityCheckESHandler.IsContactReady();

        }

        public ContactESModel FindById(string contactId)
        {
            // The document type name is the enum name lower-cased, and contactId is the document
            // id.
            IGetRequest getRequest = new GetRequest(GetIndexPath(), IndexDocumentType.ContactEsModel.ToString().ToLower(), contactId);
            var response = _db.Get<ContactESModel>(getRequest);
            if (response.IsValid)
            {
                return response.Source;
            }
            else
            {
                // Logged under the ElasticSearch category; the null return covers every invalid
                // response.
                Logger.Write(response.OriginalException, "ElasticSearch");
                return null;
            }
        }


        public void SetContactReady(bool isReady = true)
        {
            // With no integrity record for the company, a new one is created with this flag set;
            // otherwise only the contact ready status is updated on the existing record.
            var integrityCheck = _integrityCheckESHandler.FindOne();
            if (integrityCheck == null)
            {
                integrityCheck = new IntegrityCheckESModel();
                integrityCheck.CompanyId = _companyId;
                integrityCheck.Id = _companyId.ToString();
                integrityCheck.contact.ready = isReady;
                _integrityCheckESHandler.AddAsync(integrityCheck);
                Logger.Write($"Company : {_companyId} IntegrityCheckESModel is null");
            }
            else
            {
                _integrityCheckESHandler.UpdateReadyStatus(IndexDocumentType.ContactEsModel, isReady, true, 0);
            }
            
        }

        public virtual bool UpdateMedia(long contactId, List<MediaESModel> media)
        {

            // The Painless script replaces the whole media array; passing the list as a parameter
            // keeps the script text constant, so Elasticsearch can reuse the compiled script.
            var source = "ctx._source.media = params.media";

            var parameters = new Dictionary<string, object>()
            {
                {"media", media}
            };

            // query
            QueryContainer query = new TermQuery
            {
                Field = Infer.Field<ContactESModel>(p => p.Id),
                Value = contactId
            };

            IScript script = new InlineScript(source)
            {
                Params = parameters
            };

            // The result reflects only whether the request succeeded; it is still true when no
            // contact matched.
            return UpdateNestedObject(script, query);
        }

        /// <summary>
        /// Runs the script against every document the query selects in this index. On failure it
        /// logs NEST's debug information, which includes the request and response, and returns
        /// false.
        /// </summary>
        protected virtual bool UpdateNestedObject(IScript script, QueryContainer query)
        {
            IUpdateByQueryRequest request = new UpdateByQueryRequest(GetIndexPath(), typeof(ContactESModel)){
                Script = script,
                Query = query
               
            };

            var updateResponse = _db.UpdateByQuery(request);
            if (!updateResponse.IsValid)
            {
                Logger.Write(updateResponse.DebugInformation);
            }

            return updateResponse.IsValid;
        }

    }
}

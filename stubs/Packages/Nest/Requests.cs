// Part of the replacement for NEST 5.x: typed requests (/{index}/{type}/...), sorting, scripts
// and alias actions.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nest
{
    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public interface ISort
    {
        Field Field { get; set; }
        SortOrder Order { get; set; }
    }

    public class SortField : ISort
    {
        public Field Field { get; set; }
        public SortOrder Order { get; set; }
    }

    public class SortDescriptor<T>
    {
        internal List<ISort> Sorts { get; } = new List<ISort>();

        public SortDescriptor<T> Ascending(Field field) => Add(field, SortOrder.Ascending);
        public SortDescriptor<T> Descending(Field field) => Add(field, SortOrder.Descending);

        private SortDescriptor<T> Add(Field field, SortOrder order)
        {
            Sorts.Add(new SortField { Field = field, Order = order });
            return this;
        }
    }

    public interface IScript
    {
    }

    public class InlineScript : IScript
    {
        public InlineScript(string source)
        {
            Source = source;
        }

        public string Source { get; private set; }
        public Dictionary<string, object> Params { get; set; }

        internal JObject ToJson()
        {
            // lang is always written as painless here, whereas NEST 5's InlineScript sends lang
            // only when one is set and lets Elasticsearch pick its default.
            var json = new JObject(new JProperty("inline", Source), new JProperty("lang", "painless"));
            if (Params != null)
            {
                json["params"] = JObject.FromObject(Params, Infer.Serializer);
            }
            return json;
        }
    }

    public class SearchRequest<T>
    {
        public SearchRequest(Indices indices)
        {
            Index = indices;
        }

        internal Indices Index { get; set; }
        public QueryContainer Query { get; set; }
        public QueryContainer PostFilter { get; set; }
        public IList<ISort> Sort { get; set; }
        public int? From { get; set; }
        public int? Size { get; set; }
        public bool? TrackScores { get; set; }

        internal JObject ToJson()
        {
            var json = new JObject();
            if (!QueryContainer.IsEmpty(Query))
            {
                json["query"] = Query.Json;
            }
            if (!QueryContainer.IsEmpty(PostFilter))
            {
                json["post_filter"] = PostFilter.Json;
            }
            if (Sort != null && Sort.Count > 0)
            {
                json["sort"] = new JArray(Sort.Select(s => new JObject(new JProperty(s.Field.Name,
                    new JObject(new JProperty("order", s.Order == SortOrder.Ascending ? "asc" : "desc"))))));
            }
            if (From != null)
            {
                json["from"] = From.Value;
            }
            if (Size != null)
            {
                json["size"] = Size.Value;
            }
            if (TrackScores != null)
            {
                json["track_scores"] = TrackScores.Value;
            }
            return json;
        }
    }

    public class SearchDescriptor<T>
    {
        internal SearchRequest<T> Request { get; } = new SearchRequest<T>(null);

        public SearchDescriptor<T> Index(Indices index) => Assign(r => r.Index = index);
        public SearchDescriptor<T> Query(Func<QueryContainerDescriptor<T>, QueryContainer> query) => Assign(r => r.Query = query(new QueryContainerDescriptor<T>()));
        public SearchDescriptor<T> PostFilter(Func<QueryContainerDescriptor<T>, QueryContainer> filter) => Assign(r => r.PostFilter = filter(new QueryContainerDescriptor<T>()));
        public SearchDescriptor<T> MatchAll() => Assign(r => r.Query = new MatchAllQuery());
        public SearchDescriptor<T> Sort(Func<SortDescriptor<T>, SortDescriptor<T>> sort) => Assign(r => r.Sort = sort(new SortDescriptor<T>()).Sorts);
        public SearchDescriptor<T> Size(int size) => Assign(r => r.Size = size);
        public SearchDescriptor<T> TrackScores(bool trackScores = true) => Assign(r => r.TrackScores = trackScores);

        private SearchDescriptor<T> Assign(Action<SearchRequest<T>> assign)
        {
            assign(Request);
            return this;
        }
    }

    public class CountRequest
    {
        public CountRequest(Indices indices, Types types)
        {
            Path = "/" + indices + "/" + types + "/_count";
        }

        internal string Path { get; private set; }
        public QueryContainer Query { get; set; }
    }

    public interface IGetRequest
    {
        string Path { get; }
    }

    public class GetRequest : IGetRequest
    {
        public GetRequest(IndexName index, TypeName type, Id id)
        {
            Path = "/" + index + "/" + type + "/" + id;
        }

        public string Path { get; private set; }
    }

    public class DeleteRequest
    {
        public DeleteRequest(IndexName index, TypeName type, Id id)
        {
            Path = "/" + index + "/" + type + "/" + id;
        }

        internal string Path { get; private set; }
    }

    public class UpdateRequest<TDocument, TPartialDocument>
    {
        public UpdateRequest(IndexName index, TypeName type, Id id)
        {
            Path = "/" + index + "/" + type + "/" + id + "/_update";
        }

        internal string Path { get; private set; }
        public TPartialDocument Doc { get; set; }
    }

    public class DeleteByQueryRequest
    {
        public DeleteByQueryRequest(Indices indices, Types types)
        {
            Path = "/" + indices + "/" + types + "/_delete_by_query";
        }

        internal string Path { get; private set; }
        public QueryContainer Query { get; set; }
    }

    public class DeleteByQueryDescriptor<T>
    {
        /// <summary>
        /// Only the index is kept, whereas NEST's descriptor also takes types and a query.
        /// </summary>
        internal string IndexName { get; private set; }

        public DeleteByQueryDescriptor<T> Index(Indices index)
        {
            IndexName = index.ToString();
            return this;
        }
    }

    public interface IUpdateByQueryRequest
    {
        IScript Script { get; set; }
        QueryContainer Query { get; set; }
    }

    public class UpdateByQueryRequest : IUpdateByQueryRequest
    {
        public UpdateByQueryRequest(Indices indices, Types types)
        {
            Path = "/" + indices + "/" + types + "/_update_by_query";
        }

        internal string Path { get; private set; }
        public IScript Script { get; set; }
        public QueryContainer Query { get; set; }
        public bool? Refresh { get; set; }
    }

    public class TypeExistsRequest
    {
        public TypeExistsRequest(Indices indices, Types types)
        {
            Path = "/" + indices + "/_mapping/" + types;
        }

        internal string Path { get; private set; }
    }

    public class AliasExistsDescriptor
    {
        private string _index;
        private string _name;

        public AliasExistsDescriptor Index(Indices index)
        {
            _index = index.ToString();
            return this;
        }

        public AliasExistsDescriptor Name(string name)
        {
            _name = name;
            return this;
        }

        internal string Path => (_index == null ? "" : "/" + _index) + "/_alias/" + _name;
    }

    public class BulkAliasDescriptor
    {
        internal JArray Actions { get; } = new JArray();

        /// <summary>
        /// Only add actions can be built here, whereas NEST's descriptor also builds remove
        /// actions.
        /// </summary>
        public BulkAliasDescriptor Add(Func<AliasAddDescriptor, AliasAddDescriptor> add)
        {
            Actions.Add(new JObject(new JProperty("add", add(new AliasAddDescriptor()).Json)));
            return this;
        }
    }

    public class AliasAddDescriptor : JsonDescriptor<AliasAddDescriptor>
    {
        public AliasAddDescriptor Index(string index) => Set("index", index);
        public AliasAddDescriptor Alias(string alias) => Set("alias", alias);
        public AliasAddDescriptor Routing(string routing) => Set("routing", routing);

        public AliasAddDescriptor Filter<T>(Func<QueryContainerDescriptor<T>, QueryContainer> filter)
        {
            var query = filter(new QueryContainerDescriptor<T>());
            return QueryContainer.IsEmpty(query) ? this : Set("filter", query.Json);
        }
    }
}

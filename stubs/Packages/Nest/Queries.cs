// Part of the replacement for NEST 5.x: the query DSL, written as Elasticsearch 5.x JSON. A
// conditionless query (no value, no text, no terms) is left out, as NEST leaves it out.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Nest
{
    public enum TextQueryType
    {
        Phrase
    }

    public enum Operator
    {
        Or
    }

    public class QueryContainer
    {
        public QueryContainer()
        {
        }

        internal QueryContainer(JObject json)
        {
            Json = json;
        }

        /// <summary>
        /// Null for an empty or conditionless query.
        /// </summary>
        internal JObject Json { get; private set; }

        internal static bool IsEmpty(QueryContainer query) => query == null || query.Json == null;

        /// <summary>
        /// &amp; and | always wrap their two sides in a new two-clause bool. NEST 5 merges chains
        /// such as a &amp;&amp; b &amp;&amp; c into one bool, and it also defines the true and
        /// false operators that &amp;&amp; and || need on this type.
        /// </summary>
        public static QueryContainer operator &(QueryContainer left, QueryContainer right) => Combine(left, right, "must");

        public static QueryContainer operator |(QueryContainer left, QueryContainer right) => Combine(left, right, "should");

        private static QueryContainer Combine(QueryContainer left, QueryContainer right, string clause)
        {
            if (IsEmpty(left))
            {
                return right;
            }
            if (IsEmpty(right))
            {
                return left;
            }
            return new QueryContainer(QueryBase.Wrap("bool", new JObject(new JProperty(clause, new JArray(left.Json, right.Json)))));
        }
    }

    public abstract class QueryBase
    {
        internal abstract JObject ToJson();

        public static implicit operator QueryContainer(QueryBase query) => query == null ? null : new QueryContainer(query.ToJson());

        internal static JObject Wrap(string name, JObject body) => new JObject(new JProperty(name, body));

        internal static JToken ToToken(object value) => JToken.FromObject(value, Infer.Serializer);

        internal static JArray Names(IEnumerable<Field> fields) => new JArray(fields.Select(f => f.Name));

        internal static string Lower(Enum value) => value.ToString().ToLowerInvariant();
    }

    public class MatchAllQuery : QueryBase
    {
        internal override JObject ToJson() => Wrap("match_all", new JObject());
    }

    public class TermQuery : QueryBase
    {
        public Field Field { get; set; }
        public object Value { get; set; }

        internal override JObject ToJson()
        {
            if (Field == null || Value == null || "".Equals(Value))
            {
                return null;
            }
            return Wrap("term", new JObject(new JProperty(Field.Name, new JObject(new JProperty("value", ToToken(Value))))));
        }
    }

    public class TermsQuery : QueryBase
    {
        public Field Field { get; set; }
        public IEnumerable<object> Terms { get; set; }

        internal override JObject ToJson()
        {
            if (Field == null || Terms == null || !Terms.Any())
            {
                return null;
            }
            return Wrap("terms", new JObject(new JProperty(Field.Name, new JArray(Terms.Select(ToToken)))));
        }
    }

    public class MatchQuery : QueryBase
    {
        public Field Field { get; set; }
        public string Query { get; set; }

        internal override JObject ToJson()
        {
            if (Field == null || string.IsNullOrEmpty(Query))
            {
                return null;
            }
            return Wrap("match", new JObject(new JProperty(Field.Name, new JObject(new JProperty("query", Query)))));
        }
    }

    public class MultiMatchQuery : QueryBase
    {
        public Fields Fields { get; set; }
        public string Query { get; set; }
        public TextQueryType? Type { get; set; }

        internal override JObject ToJson()
        {
            if (string.IsNullOrEmpty(Query))
            {
                return null;
            }
            // A null Fields throws here, whereas NEST writes the query without a fields list and
            // leaves the choice of fields to Elasticsearch.
            var body = new JObject(new JProperty("query", Query), new JProperty("fields", Names(Fields.List)));
            if (Type == TextQueryType.Phrase)
            {
                body["type"] = "phrase";
            }
            return Wrap("multi_match", body);
        }
    }

    public class QueryStringQuery : QueryBase
    {
        public Fields Fields { get; set; }
        public string Query { get; set; }

        internal override JObject ToJson()
        {
            if (string.IsNullOrEmpty(Query))
            {
                return null;
            }
            // As with multi_match, a null Fields throws here instead of being left out of the
            // query.
            return Wrap("query_string", new JObject(new JProperty("query", Query), new JProperty("fields", Names(Fields.List))));
        }
    }

    public class SimpleQueryStringQuery : QueryBase
    {
        public Fields Fields { get; set; }
        public string Query { get; set; }
        public Operator? DefaultOperator { get; set; }
        public bool? AnalyzeWildcard { get; set; }

        internal override JObject ToJson()
        {
            if (string.IsNullOrEmpty(Query))
            {
                return null;
            }
            var body = new JObject(new JProperty("query", Query));
            if (Fields != null)
            {
                body["fields"] = Names(Fields.List);
            }
            if (DefaultOperator != null)
            {
                body["default_operator"] = Lower(DefaultOperator.Value);
            }
            if (AnalyzeWildcard != null)
            {
                body["analyze_wildcard"] = AnalyzeWildcard.Value;
            }
            return Wrap("simple_query_string", body);
        }
    }

    /// <summary>
    /// Only must and should are offered, whereas NEST's bool query also has filter, must_not,
    /// minimum_should_match and boost.
    /// </summary>
    public class BoolQuery : QueryBase
    {
        public IEnumerable<QueryContainer> Must { get; set; }
        public IEnumerable<QueryContainer> Should { get; set; }

        internal override JObject ToJson()
        {
            var body = new JObject();
            Add(body, "must", Must);
            Add(body, "should", Should);
            return body.Count == 0 ? null : Wrap("bool", body);
        }

        private static void Add(JObject body, string clause, IEnumerable<QueryContainer> queries)
        {
            var json = (queries ?? Enumerable.Empty<QueryContainer>()).Where(q => !QueryContainer.IsEmpty(q)).Select(q => q.Json).ToList();
            if (json.Count > 0)
            {
                body[clause] = new JArray(json);
            }
        }
    }

    public class NestedQuery : QueryBase
    {
        public Field Path { get; set; }
        public QueryContainer Query { get; set; }

        internal override JObject ToJson()
        {
            if (QueryContainer.IsEmpty(Query))
            {
                return null;
            }
            return Wrap("nested", new JObject(new JProperty("path", Path.Name), new JProperty("query", Query.Json)));
        }
    }

    /// <summary>
    /// Fills one query object through the fluent calls of a descriptor.
    /// </summary>
    public abstract class QueryDescriptorBase<TSelf, TQuery>
        where TSelf : QueryDescriptorBase<TSelf, TQuery>
        where TQuery : QueryBase, new()
    {
        internal TQuery Built { get; } = new TQuery();

        protected TSelf Assign(Action<TQuery> assign)
        {
            assign(Built);
            return (TSelf)this;
        }
    }

    public class MatchQueryDescriptor<T> : QueryDescriptorBase<MatchQueryDescriptor<T>, MatchQuery>
    {
        public MatchQueryDescriptor<T> Field(Field field) => Assign(q => q.Field = field);
        public MatchQueryDescriptor<T> Query(string query) => Assign(q => q.Query = query);
    }

    public class MultiMatchQueryDescriptor<T> : QueryDescriptorBase<MultiMatchQueryDescriptor<T>, MultiMatchQuery>
    {
        public MultiMatchQueryDescriptor<T> Fields(Func<FieldsDescriptor<T>, FieldsDescriptor<T>> fields) => Assign(q => q.Fields = new Fields(fields(new FieldsDescriptor<T>()).List));
        public MultiMatchQueryDescriptor<T> Query(string query) => Assign(q => q.Query = query);
        public MultiMatchQueryDescriptor<T> Type(TextQueryType type) => Assign(q => q.Type = type);
    }

    public class FieldsDescriptor<T>
    {
        internal List<Field> List { get; } = new List<Field>();

        public FieldsDescriptor<T> Fields(params Field[] fields)
        {
            List.AddRange(fields);
            return this;
        }
    }

    public class TermQueryDescriptor<T> : QueryDescriptorBase<TermQueryDescriptor<T>, TermQuery>
    {
        public TermQueryDescriptor<T> Field(Field field) => Assign(q => q.Field = field);
        public TermQueryDescriptor<T> Value(object value) => Assign(q => q.Value = value);
    }

    public class TermsQueryDescriptor<T> : QueryDescriptorBase<TermsQueryDescriptor<T>, TermsQuery>
    {
        public TermsQueryDescriptor<T> Field(Field field) => Assign(q => q.Field = field);
        public TermsQueryDescriptor<T> Terms<TValue>(params TValue[] terms) => Assign(q => q.Terms = terms.Cast<object>().ToList());
    }

    public class QueryStringQueryDescriptor<T> : QueryDescriptorBase<QueryStringQueryDescriptor<T>, QueryStringQuery>
    {
        public QueryStringQueryDescriptor<T> Fields(Fields fields) => Assign(q => q.Fields = fields);
        public QueryStringQueryDescriptor<T> Query(string query) => Assign(q => q.Query = query);
    }

    public class SimpleQueryStringQueryDescriptor<T> : QueryDescriptorBase<SimpleQueryStringQueryDescriptor<T>, SimpleQueryStringQuery>
    {
        public SimpleQueryStringQueryDescriptor<T> Fields(Fields fields) => Assign(q => q.Fields = fields);
        public SimpleQueryStringQueryDescriptor<T> Query(string query) => Assign(q => q.Query = query);
        public SimpleQueryStringQueryDescriptor<T> DefaultOperator(Operator op) => Assign(q => q.DefaultOperator = op);
        public SimpleQueryStringQueryDescriptor<T> AnalyzeWildcard(bool analyze = true) => Assign(q => q.AnalyzeWildcard = analyze);
    }

    public class BoolQueryDescriptor<T> : QueryDescriptorBase<BoolQueryDescriptor<T>, BoolQuery>
    {
        public BoolQueryDescriptor<T> Must(params Func<QueryContainerDescriptor<T>, QueryContainer>[] queries) =>
            Assign(q => q.Must = queries.Select(query => query(new QueryContainerDescriptor<T>())).ToList());
    }

    public class QueryContainerDescriptor<T>
    {
        public QueryContainer MatchAll() => new MatchAllQuery();
        public QueryContainer Match(Func<MatchQueryDescriptor<T>, MatchQueryDescriptor<T>> selector) => selector(new MatchQueryDescriptor<T>()).Built;
        public QueryContainer MultiMatch(Func<MultiMatchQueryDescriptor<T>, MultiMatchQueryDescriptor<T>> selector) => selector(new MultiMatchQueryDescriptor<T>()).Built;
        public QueryContainer Term(Func<TermQueryDescriptor<T>, TermQueryDescriptor<T>> selector) => selector(new TermQueryDescriptor<T>()).Built;
        public QueryContainer Term(Field field, object value) => new TermQuery { Field = field, Value = value };
        public QueryContainer Term(Expression<Func<T, object>> field, object value) => Term(Infer.Field(field), value);
        public QueryContainer Terms(Func<TermsQueryDescriptor<T>, TermsQueryDescriptor<T>> selector) => selector(new TermsQueryDescriptor<T>()).Built;
        public QueryContainer Bool(Func<BoolQueryDescriptor<T>, BoolQueryDescriptor<T>> selector) => selector(new BoolQueryDescriptor<T>()).Built;
        public QueryContainer QueryString(Func<QueryStringQueryDescriptor<T>, QueryStringQueryDescriptor<T>> selector) => selector(new QueryStringQueryDescriptor<T>()).Built;
        public QueryContainer SimpleQueryString(Func<SimpleQueryStringQueryDescriptor<T>, SimpleQueryStringQueryDescriptor<T>> selector) => selector(new SimpleQueryStringQueryDescriptor<T>()).Built;
    }
}

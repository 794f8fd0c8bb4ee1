// Part of the replacement for NEST 5.x, which no package registry serves here: the client sends
// Elasticsearch 5.x REST requests through Elasticsearch.Net's low-level client, so the connection
// pool and connection of ConnectionSettings carry every request.
using Elasticsearch.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Nest
{
    public class ConnectionSettings : ConnectionConfiguration<ConnectionSettings>
    {
        public ConnectionSettings(IConnectionPool connectionPool, IConnection connection)
            : base(connectionPool, connection, null)
        {
        }
    }

    public interface IResponse
    {
        bool IsValid { get; }
        Exception OriginalException { get; }
        string DebugInformation { get; }
    }

    public interface IExistsResponse : IResponse
    {
        bool Exists { get; }
    }

    public interface IBulkResponse : IResponse
    {
    }

    public interface ICountResponse : IResponse
    {
        long Count { get; }
    }

    public interface IUpdateResponse<T> : IResponse
    {
    }

    public interface IGetResponse<T> : IResponse
    {
        bool Found { get; }
        T Source { get; }
    }

    public interface ISearchResponse<T> : IResponse
    {
        IReadOnlyCollection<T> Documents { get; }
    }

    public class Response : IExistsResponse, IBulkResponse, ICountResponse
    {
        internal JObject Body { get; set; }
        internal int? StatusCode { get; set; }
        public bool IsValid { get; internal set; }
        public Exception OriginalException { get; internal set; }
        public string DebugInformation { get; internal set; }
        public bool Exists => StatusCode == 200;
        public long Count => (long?)Body?["count"] ?? 0;
    }

    public class Response<T> : Response, IUpdateResponse<T>, IGetResponse<T>, ISearchResponse<T>
    {
        public bool Found => (bool?)Body?["found"] ?? false;

        public T Source => Body?["_source"] is JObject source ? source.ToObject<T>(Infer.Serializer) : default(T);

        public IReadOnlyCollection<T> Documents => (Body?["hits"]?["hits"] ?? new JArray())
            .Select(hit => hit["_source"].ToObject<T>(Infer.Serializer)).ToList();
    }

    public class ElasticClient
    {
        private readonly ElasticLowLevelClient _lowLevel;

        public ElasticClient(ConnectionSettings settings)
        {
            _lowLevel = new ElasticLowLevelClient(settings);
        }

        public IExistsResponse IndexExists(Indices indices) => Send<Response>(HttpMethod.HEAD, "/" + indices);

        public IExistsResponse AliasExists(Func<AliasExistsDescriptor, AliasExistsDescriptor> selector) => Send<Response>(HttpMethod.HEAD, selector(new AliasExistsDescriptor()).Path);

        public IExistsResponse TypeExists(TypeExistsRequest request) => Send<Response>(HttpMethod.HEAD, request.Path);

        public IResponse CreateIndex(IndexName index, Func<CreateIndexDescriptor, CreateIndexDescriptor> selector) => Send<Response>(HttpMethod.PUT, "/" + index, selector(new CreateIndexDescriptor()).Json);

        public IResponse Map<T>(Func<PutMappingDescriptor<T>, PutMappingDescriptor<T>> selector) where T : class
        {
            var mapping = selector(new PutMappingDescriptor<T>());
            return Send<Response>(HttpMethod.PUT, "/" + mapping.IndexName + "/_mapping/" + TypeOf<T>(), mapping.Json);
        }

        public IResponse Alias(Func<BulkAliasDescriptor, BulkAliasDescriptor> selector) =>
            Send<Response>(HttpMethod.POST, "/_aliases", new JObject(new JProperty("actions", selector(new BulkAliasDescriptor()).Actions)));

        /// <summary>
        /// Valid only when every document was indexed.
        /// </summary>
        public IBulkResponse IndexMany<T>(IEnumerable<T> documents, IndexName index) where T : class
        {
            var type = TypeOf<T>();
            var lines = new StringBuilder();
            foreach (var document in documents)
            {
                var action = new JObject(new JProperty("_index", index.Name), new JProperty("_type", type));
                // Takes the id only from a public property named Id; NEST can also read an id
                // property named through ElasticsearchType or the connection settings.
                var id = typeof(T).GetProperty("Id")?.GetValue(document);
                if (id != null)
                {
                    action["_id"] = id.ToString();
                }
                lines.Append(new JObject(new JProperty("index", action)).ToString(Formatting.None)).Append('\n');
                lines.Append(JsonConvert.SerializeObject(document, Infer.SerializerSettings)).Append('\n');
            }
            var response = Send<Response>(HttpMethod.POST, "/" + index + "/" + type + "/_bulk", lines.ToString());
            response.IsValid = response.IsValid && !((bool?)response.Body?["errors"] ?? true);
            return response;
        }

        public IUpdateResponse<T> Update<T>(UpdateRequest<T, T> request) where T : class =>
            Send<Response<T>>(HttpMethod.POST, request.Path, new JObject(new JProperty("doc", JToken.FromObject(request.Doc, Infer.Serializer))));

        public IResponse Delete(DeleteRequest request) => Send<Response>(HttpMethod.DELETE, request.Path);

        public IResponse DeleteByQuery(DeleteByQueryRequest request) => Send<Response>(HttpMethod.POST, request.Path, QueryBody(request.Query));

        public IResponse DeleteByQuery<T>(Func<DeleteByQueryDescriptor<T>, DeleteByQueryDescriptor<T>> selector) where T : class =>
            Send<Response>(HttpMethod.POST, "/" + selector(new DeleteByQueryDescriptor<T>()).IndexName + "/" + TypeOf<T>() + "/_delete_by_query", QueryBody(null));

        public ISearchResponse<T> Search<T>(SearchRequest<T> request) where T : class =>
            Send<Response<T>>(HttpMethod.POST, "/" + request.Index + "/" + TypeOf<T>() + "/_search", request.ToJson());

        public ISearchResponse<T> Search<T>(Func<SearchDescriptor<T>, SearchDescriptor<T>> selector) where T : class => Search(selector(new SearchDescriptor<T>()).Request);

        public IGetResponse<T> Get<T>(IGetRequest request) where T : class => Send<Response<T>>(HttpMethod.GET, request.Path);

        public ICountResponse Count<T>(CountRequest request) where T : class => Send<Response>(HttpMethod.POST, request.Path, QueryBody(request.Query));

        public IResponse UpdateByQuery(IUpdateByQueryRequest request)
        {
            var updateByQuery = (UpdateByQueryRequest)request;
            var body = new JObject(new JProperty("script", ((InlineScript)request.Script).ToJson()));
            if (!QueryContainer.IsEmpty(request.Query))
            {
                body["query"] = request.Query.Json;
            }
            return Send<Response>(HttpMethod.POST, updateByQuery.Path, body.ToString(Formatting.None), new UpdateByQueryRequestParameters { Refresh = updateByQuery.Refresh });
        }

        public BulkAllObservable<T> BulkAll<T>(IEnumerable<T> documents, Func<BulkAllDescriptor<T>, BulkAllDescriptor<T>> selector,
            CancellationToken cancellationToken = default(CancellationToken)) where T : class
        {
            // The cancellation token is not used here, unlike NEST, where it stops the bulk run.
            return new BulkAllObservable<T>(this, documents, selector(new BulkAllDescriptor<T>()));
        }

        internal IResponse Refresh(string index) => Send<Response>(HttpMethod.POST, "/" + index + "/_refresh");

        private static string TypeOf<T>() => ((TypeName)typeof(T)).Name;

        private static JObject QueryBody(QueryContainer query) =>
            new JObject(new JProperty("query", QueryContainer.IsEmpty(query) ? new MatchAllQuery().ToJson() : query.Json));

        private TResponse Send<TResponse>(HttpMethod method, string path, JObject body) where TResponse : Response, new() =>
            Send<TResponse>(method, path, body.ToString(Formatting.None));

        private TResponse Send<TResponse>(HttpMethod method, string path, string body = null, IRequestParameters parameters = null) where TResponse : Response, new()
        {
            var result = _lowLevel.DoRequest<StringResponse>(method, path.TrimStart('/'), body == null ? null : PostData.String(body), parameters);
            var status = result.ApiCall.HttpStatusCode;
            var response = new TResponse { StatusCode = status };
            response.IsValid = method == HttpMethod.HEAD ? status == 200 || status == 404 : status >= 200 && status < 300;
            if (result.Body != null && result.Body.TrimStart().StartsWith("{"))
            {
                response.Body = JObject.Parse(result.Body);
            }
            // NEST sets OriginalException to the exception of the call itself; this stub puts the
            // first WebException in that exception's chain there when one exists.
            response.OriginalException = WebExceptionOf(result.ApiCall.OriginalException);
            response.DebugInformation = (response.IsValid ? "Valid" : "Invalid") + " response built from a " + (status?.ToString() ?? "failed")
                + " call on " + method + ": /" + path.TrimStart('/') + "\n# Request:\n" + body + "\n# Response:\n" + result.Body
                + (response.OriginalException == null ? "" : "\n# Exception:\n" + response.OriginalException);
            return response;
        }

        /// <summary>
        /// Elasticsearch.Net wraps the transport's WebException, which carries the HTTP status,
        /// in an exception of its own.
        /// </summary>
        private static Exception WebExceptionOf(Exception exception)
        {
            for (var inner = exception; inner != null; inner = inner.InnerException)
            {
                if (inner is WebException)
                {
                    return inner;
                }
            }
            return exception;
        }
    }
}

// In-memory stand-in for an Elasticsearch 5.x node, for this library's tests and example.
// Speaks HTTP/1.1 on 127.0.0.1, keeps indices, mappings, aliases and documents in memory, evaluates the
// queries and painless update scripts the library sends against the stored sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public class ElasticsearchServer : LoopbackServer
    {
        private static readonly string[] NumericTypes = { "long", "integer", "double", "float" };
        private static readonly Regex DatePattern = new Regex(@"^\d{4}-\d\d-\d\d(T\d\d(:\d\d(:\d\d(\.\d{1,9})?)?)?(Z|[+-]\d\d(:?\d\d)?)?)?$");
        private readonly object _sync = new object();
        private readonly Dictionary<string, Index> _indices = new Dictionary<string, Index>();
        private readonly Dictionary<string, Alias> _aliases = new Dictionary<string, Alias>();
        private long _sequence;

        public ElasticsearchServer(int port)
            : base(port)
        {
        }

        // ---- HTTP

        // Keep-alive requests whose bodies come with a Content-Length, as Elasticsearch.Net sends them.
        protected override void Serve(TcpClient client)
        {
            var stream = client.GetStream();
            string line;
            while ((line = ReadLine(stream)) != null)
            {
                if (line.Length == 0)
                {
                    continue;
                }
                var parts = line.Split(' ');
                var length = 0;
                string header;
                while (!string.IsNullOrEmpty(header = ReadLine(stream)))
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        length = int.Parse(header.Substring("Content-Length:".Length).Trim(), CultureInfo.InvariantCulture);
                    }
                }
                var body = Encoding.UTF8.GetString(ReadExactly(stream, length) ?? throw new IOException("Unexpected end of request body"));
                var method = parts[0].ToUpperInvariant();
                var response = Handle(method, parts[1], body);
                var content = method == "HEAD" || response.Body == null ? new byte[0] : Encoding.UTF8.GetBytes(response.Body.ToString(Formatting.None));
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + response.Status + " " + ReasonPhrase(response.Status) + "\r\n"
                    + "X-elastic-product: Elasticsearch\r\nContent-Type: application/json; charset=UTF-8\r\n"
                    + "Content-Length: " + content.Length + "\r\n\r\n");
                var output = head.Concat(content).ToArray();
                stream.Write(output, 0, output.Length);
            }
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static string ReasonPhrase(int status)
        {
            return status == 200 ? "OK" : status == 201 ? "Created" : status == 400 ? "Bad Request" : status == 404 ? "Not Found" : "Internal Server Error";
        }

        // ---- Routing

        private Response Handle(string method, string target, string body)
        {
            try
            {
                var question = target.IndexOf('?');
                // The query string is dropped, so URL parameters such as refresh, routing or
                // pretty have no effect here, while Elasticsearch honours them.
                var path = question >= 0 ? target.Substring(0, question) : target;
                var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                lock (_sync)
                {
                    return Route(method, segments, body, path);
                }
            }
            catch (Exception e)
            {
                var status = (e as EsException)?.Status ?? (e is JsonException ? 400 : 500);
                var type = (e as EsException)?.Type ?? (e is JsonException ? "parse_exception" : "exception");
                return new Response(status, ErrorBody(type, e.Message, status));
            }
        }

        private Response Route(string method, string[] s, string body, string path)
        {
            var n = s.Length;
            var op = n > 1 && s[n - 1].StartsWith("_", StringComparison.Ordinal) ? s[n - 1] : null;
            if (n == 0 && method == "GET")
            {
                return Ok(Info());
            }
            if (n == 1 && s[0] == "_aliases" && method == "POST")
            {
                return UpdateAliases(Json(body));
            }
            if (n == 2 && s[0] == "_alias" && method == "HEAD")
            {
                return Exists(_aliases.ContainsKey(s[1]));
            }
            if (n == 0 || s[0].StartsWith("_", StringComparison.Ordinal))
            {
                throw NoHandler(method, path);
            }
            if (method == "HEAD" && n == 1)
            {
                return Exists(Resolve(s[0], false) != null);
            }
            if (method == "HEAD" && n == 3 && s[1] == "_alias")
            {
                Alias alias;
                return Exists(_aliases.TryGetValue(s[2], out alias) && s[0] == alias.Index.Name);
            }
            if (method == "HEAD" && n == 3 && s[1] == "_mapping")
            {
                var target = Resolve(s[0], false);
                return Exists(target != null && target.Index.Mappings.ContainsKey(s[2]));
            }
            if (method == "PUT" && n == 1)
            {
                return CreateIndex(s[0], Json(body));
            }
            if (method == "PUT" && n == 3 && s[1] == "_mapping")
            {
                return PutMapping(s[0], s[2], Json(body));
            }
            // Single documents can only be read and deleted here. PUT or POST to
            // /{index}/{type}/{id} finds no handler and gets a 400, so documents come in only
            // through _bulk, while Elasticsearch indexes them directly.
            if ((method == "GET" || method == "DELETE") && n == 3 && op == null)
            {
                return method == "GET" ? GetDocument(s[0], s[1], s[2]) : DeleteDocument(s[0], s[1], s[2]);
            }
            if (method == "POST")
            {
                var response = Post(s, op, body);
                if (response != null)
                {
                    return response;
                }
            }
            throw NoHandler(method, path);
        }

        // POST /{index}/_refresh, /{index}/{type}/_bulk, /{index}/{type}/{id}/_update and the search,
        // count and by-query operations on /{index}[/{type}].
        private Response Post(string[] s, string op, string body)
        {
            var n = s.Length;
            if (n == 2 && op == "_refresh")
            {
                // Stored documents are searchable at once, so refresh only checks that the index
                // exists. Elasticsearch shows new documents to search only after a refresh.
                Resolve(s[0], true);
                return Ok(new JObject { ["_shards"] = Shards() });
            }
            if (n == 3 && op == "_bulk")
            {
                return Bulk(s[0], s[1], body);
            }
            if (n == 4 && op == "_update")
            {
                return UpdateDocument(s[0], s[1], s[2], Json(body));
            }
            var type = n == 3 ? s[1] : null;
            if (n > 3 || (op != "_search" && op != "_count" && op != "_delete_by_query" && op != "_update_by_query"))
            {
                return null;
            }
            var target = Resolve(s[0], true);
            // A missing body leaves json null, so the reads below fail and the request gets a 500.
            // Elasticsearch treats a search or count without a body as match_all.
            var json = Json(body);
            if (op == "_search")
            {
                return Search(target, type, json);
            }
            if (op == "_update_by_query")
            {
                return UpdateByQuery(target, type, json);
            }
            var hits = Find(target, type, json["query"], null);
            if (op == "_count")
            {
                return Ok(new JObject { ["count"] = hits.Count, ["_shards"] = Shards() });
            }
            foreach (var hit in hits)
            {
                target.Index.Docs.Remove(Key(hit.Doc.Type, hit.Doc.Id));
            }
            return Ok(new JObject { ["took"] = 1, ["timed_out"] = false, ["total"] = hits.Count, ["deleted"] = hits.Count, ["failures"] = new JArray() });
        }

        private static EsException NoHandler(string method, string path)
        {
            return new EsException(400, "illegal_argument_exception", "no handler found for uri [" + path + "] and method [" + method + "]");
        }

        // Elasticsearch.Net 7 checks the product with GET / before its first request and refuses a node older than 6.0,
        // so this 5.x node answers that call as 7.17.0, and sends the X-elastic-product header that 7.14 on needs.
        private static JObject Info()
        {
            return new JObject
            {
                ["name"] = "node-1",
                ["cluster_name"] = "elasticsearch",
                ["version"] = new JObject
                {
                    ["number"] = "7.17.0",
                    ["build_flavor"] = "default",
                    ["lucene_version"] = "8.11.1",
                    ["minimum_wire_compatibility_version"] = "6.8.0",
                    ["minimum_index_compatibility_version"] = "6.0.0-beta1"
                },
                ["tagline"] = "You Know, for Search"
            };
        }

        // ---- Indices and aliases

        private Response CreateIndex(string name, JObject body)
        {
            if (_indices.ContainsKey(name))
            {
                throw new EsException(400, "index_already_exists_exception", "index [" + name + "] already exists");
            }
            // Only settings.analysis is kept. Other index settings are ignored, and name checks
            // such as Elasticsearch's refusal of upper-case index names are not applied.
            var index = new Index(name) { Analysis = body?["settings"]?["analysis"] as JObject };
            foreach (var mapping in (body?["mappings"] as JObject ?? new JObject()).Properties())
            {
                index.Mappings[mapping.Name] = (JObject)mapping.Value;
            }
            _indices[name] = index;
            return Ok(new JObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name });
        }

        // A type's mapping takes the fields given; a field that a mapping of the index holds with another type or
        // analyzer is refused, as Elasticsearch 5 does.
        private Response PutMapping(string indexName, string type, JObject body)
        {
            var index = Resolve(indexName, true).Index;
            foreach (var mapping in index.Mappings.Values)
            {
                CheckMapping(mapping, body, "");
            }
            JObject existing;
            if (!index.Mappings.TryGetValue(type, out existing))
            {
                index.Mappings[type] = existing = new JObject();
            }
            Merge(existing, body);
            return Ok(new JObject { ["acknowledged"] = true });
        }

        private static void CheckMapping(JObject current, JObject merged, string prefix)
        {
            foreach (var property in (merged["properties"] as JObject ?? new JObject()).Properties().Concat((merged["fields"] as JObject ?? new JObject()).Properties()))
            {
                var was = current["properties"]?[property.Name] as JObject ?? current["fields"]?[property.Name] as JObject;
                var now = (JObject)property.Value;
                if (was == null)
                {
                    continue;
                }
                var name = prefix + property.Name;
                var wasType = (string)was["type"] ?? "object";
                var nowType = (string)now["type"] ?? "object";
                if (wasType != nowType)
                {
                    throw new EsException(400, "illegal_argument_exception", "mapper [" + name + "] of different type, current_type [" + wasType + "], merged_type [" + nowType + "]");
                }
                if ((string)was["analyzer"] != (string)now["analyzer"] || (string)(was["search_analyzer"] ?? was["analyzer"]) != (string)(now["search_analyzer"] ?? now["analyzer"]))
                {
                    throw new EsException(400, "illegal_argument_exception", "Mapper for [" + name + "] conflicts with existing mapping:\n[mapper [" + name + "] has different [analyzer]]");
                }
                CheckMapping(was, now, name + ".");
            }
        }

        private Response UpdateAliases(JObject body)
        {
            foreach (var action in Items(body["actions"]))
            {
                var add = action["add"] as JObject;
                if (add == null)
                {
                    throw new EsException(400, "illegal_argument_exception", "unsupported alias action " + action.ToString(Formatting.None));
                }
                if ((string)add["index"] == null || (string)add["alias"] == null)
                {
                    throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: Alias action [add] requires an [index] and an [alias] to be set;");
                }
                Index index;
                if (!_indices.TryGetValue((string)add["index"], out index))
                {
                    throw new EsException(404, "index_not_found_exception", "no such index [" + add["index"] + "]");
                }
                // An alias names one index here, so adding it for a second index moves it, while
                // Elasticsearch lets one alias span several indices. The action's routing is not
                // read.
                _aliases[(string)add["alias"]] = new Alias { Index = index, Filter = add["filter"] };
            }
            return Ok(new JObject { ["acknowledged"] = true });
        }

        private Alias Resolve(string name, bool required)
        {
            Index index;
            Alias alias;
            if (_indices.TryGetValue(name, out index))
            {
                return new Alias { Index = index };
            }
            if (_aliases.TryGetValue(name, out alias))
            {
                return alias;
            }
            if (required)
            {
                throw new EsException(404, "index_not_found_exception", "no such index [" + name + "]");
            }
            return null;
        }

        private Index WriteIndex(string name)
        {
            var target = Resolve(name, false);
            if (target != null)
            {
                return target.Index;
            }
            var index = new Index(name);
            _indices[name] = index;
            return index;
        }

        // ---- Documents

        private Response GetDocument(string indexName, string type, string id)
        {
            var index = Resolve(indexName, true).Index;
            var doc = FindDocument(index, type, id);
            var result = DocumentHeader(index.Name, type, id);
            result["found"] = doc != null;
            if (doc == null)
            {
                return new Response(404, result);
            }
            result["_version"] = doc.Version;
            result["_source"] = doc.Source.DeepClone();
            return Ok(result);
        }

        private Response IndexDocument(string indexName, string type, string id, JObject source)
        {
            var index = WriteIndex(indexName);
            id = id ?? Guid.NewGuid().ToString("N").Substring(0, 20);
            var old = FindDocument(index, type, id);
            var doc = new Document { Type = type, Id = id, Version = (old?.Version ?? 0) + 1, Seq = old?.Seq ?? ++_sequence, Source = (JObject)source.DeepClone() };
            JObject mapping;
            CheckValues(index.Mappings.TryGetValue(type, out mapping) ? mapping : null, source, "");
            MapDynamic(index, type, doc.Source);
            index.Docs[Key(type, id)] = doc;
            var result = DocumentHeader(index.Name, type, id);
            result["_version"] = doc.Version;
            result["result"] = old == null ? "created" : "updated";
            return new Response(old == null ? 201 : 200, result);
        }

        // A partial update: the body's "doc" is merged into the stored source.
        private Response UpdateDocument(string indexName, string type, string id, JObject body)
        {
            var index = Resolve(indexName, false)?.Index;
            var doc = index == null ? null : FindDocument(index, type, id);
            if (doc == null)
            {
                throw new EsException(404, "document_missing_exception", "[" + type + "][" + id + "]: document missing");
            }
            CheckValues(index.Mappings[type], (JObject)body["doc"], "");
            Merge(doc.Source, (JObject)body["doc"]);
            MapDynamic(index, type, doc.Source);
            var result = DocumentHeader(index.Name, type, id);
            // The version rises and the result is "updated" even when the doc changes nothing.
            // Elasticsearch 5 detects such a no-op by default, answers "noop" and keeps the
            // version.
            result["_version"] = ++doc.Version;
            result["result"] = "updated";
            return Ok(result);
        }

        private Response DeleteDocument(string indexName, string type, string id)
        {
            var index = Resolve(indexName, false)?.Index;
            var doc = index == null ? null : FindDocument(index, type, id);
            var result = DocumentHeader(index?.Name ?? indexName, type, id);
            result["found"] = doc != null;
            result["_version"] = (doc?.Version ?? 0) + 1;
            result["result"] = doc == null ? "not_found" : "deleted";
            if (doc == null)
            {
                return new Response(404, result);
            }
            index.Docs.Remove(Key(type, id));
            return Ok(result);
        }

        private static Document FindDocument(Index index, string type, string id)
        {
            Document doc;
            return index.Docs.TryGetValue(Key(type, id), out doc) ? doc : null;
        }

        private static JObject DocumentHeader(string index, string type, string id)
        {
            return new JObject { ["_index"] = index, ["_type"] = type, ["_id"] = id };
        }

        private static void Merge(JObject target, JObject patch)
        {
            foreach (var property in patch.Properties())
            {
                var inner = target[property.Name] as JObject;
                if (inner != null && property.Value is JObject)
                {
                    Merge(inner, (JObject)property.Value);
                }
                else
                {
                    target[property.Name] = property.Value.DeepClone();
                }
            }
        }

        // Dynamic mapping: the fields a document brings that its type's mapping lacks are added to it. A string that
        // reads as a date becomes a date, any other text with a keyword subfield; numbers become long or float, and an
        // object (or nested) mapping takes the fields of the objects below it.
        private static void MapDynamic(Index index, string type, JObject source)
        {
            JObject mapping;
            if (!index.Mappings.TryGetValue(type, out mapping))
            {
                index.Mappings[type] = mapping = new JObject();
            }
            MapProperties(mapping, source, index.Mappings.Where(other => other.Key != type).Select(other => other.Value).ToList());
        }

        // A value that its field's mapping can't read fails the document, as mapper_parsing_exception.
        private static void CheckValues(JObject def, JObject source, string prefix)
        {
            foreach (var property in source.Properties())
            {
                var field = def?["properties"]?[property.Name] as JObject;
                var kind = (string)field?["type"];
                foreach (var value in property.Value as JArray ?? (IEnumerable<JToken>)new[] { property.Value })
                {
                    if (value is JObject && (kind == null || kind == "object" || kind == "nested"))
                    {
                        CheckValues(field, (JObject)value, prefix + property.Name + ".");
                    }
                    else if (value is JObject || !Reads(kind, value))
                    {
                        throw new EsException(400, "mapper_parsing_exception", "failed to parse [" + prefix + property.Name + "]");
                    }
                }
            }
        }

        private static bool Reads(string kind, JToken value)
        {
            double number;
            return value.Type == JTokenType.Null || kind == null || kind == "text" || kind == "keyword" || kind == "completion"
                || (NumericTypes.Contains(kind) && double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                || (kind == "date" && (value.Type == JTokenType.Integer || DatePattern.IsMatch((string)value)))
                || (kind == "boolean" && ((string)value == "true" || (string)value == "false" || value.Type == JTokenType.Boolean));
        }

        // A field that another type of the index maps already is mapped alike, as Elasticsearch 5 keeps one mapping per
        // field name.
        private static void MapProperties(JObject def, JObject source, List<JObject> others)
        {
            var properties = def["properties"] as JObject ?? (JObject)(def["properties"] = new JObject());
            foreach (var property in source.Properties())
            {
                var shared = others.Select(other => other["properties"]?[property.Name] as JObject).Where(field => field != null).ToList();
                foreach (var value in property.Value as JArray ?? (IEnumerable<JToken>)new[] { property.Value })
                {
                    var existing = properties[property.Name] as JObject;
                    var kind = (string)existing?["type"];
                    if (value is JObject && (kind == null || kind == "object" || kind == "nested"))
                    {
                        MapProperties(existing ?? (JObject)(properties[property.Name] = new JObject()), (JObject)value, shared);
                    }
                    else if (existing == null && value is JValue && value.Type != JTokenType.Null)
                    {
                        properties[property.Name] = shared.Count > 0 && shared[0]["properties"] == null ? shared[0].DeepClone()
                            : value.Type == JTokenType.Integer ? new JObject { ["type"] = "long" }
                            : value.Type == JTokenType.Float ? new JObject { ["type"] = "float" }
                            : value.Type == JTokenType.Boolean ? new JObject { ["type"] = "boolean" }
                            : DatePattern.IsMatch((string)value) ? new JObject { ["type"] = "date" }
                            : JObject.FromObject(new { type = "text", fields = new { keyword = new { type = "keyword", ignore_above = 256 } } });
                    }
                }
            }
        }

        // Bulk "index" actions, each followed by its source line; the action's _index and _type win over the URL's. A
        // document that fails gets its error in its item.
        private Response Bulk(string urlIndex, string urlType, string body)
        {
            var lines = body.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseJson).ToList();
            if (lines.Count == 0)
            {
                throw new EsException(400, "action_request_validation_exception", "Validation Failed: 1: no requests added;");
            }
            var items = new JArray();
            var errors = false;
            for (var i = 0; i < lines.Count; i += 2)
            {
                var meta = (lines[i] as JObject)?["index"] as JObject;
                if (meta == null || i + 1 == lines.Count)
                {
                    // Any action other than index, such as create, update or delete, fails the
                    // whole request here, while Elasticsearch carries them out.
                    throw new EsException(400, "illegal_argument_exception", "Malformed or unsupported action/metadata line [" + (i + 1) + "]");
                }
                JObject item;
                try
                {
                    var outcome = IndexDocument((string)meta["_index"] ?? urlIndex, (string)meta["_type"] ?? urlType, (string)meta["_id"], (JObject)lines[i + 1]);
                    item = (JObject)outcome.Body;
                    item["status"] = outcome.Status;
                }
                catch (EsException e)
                {
                    // A failed item carries only error and status, without the _index, _type and
                    // _id that Elasticsearch puts in every item.
                    item = ErrorBody(e.Type, e.Message, e.Status);
                    errors = true;
                }
                items.Add(new JObject { ["index"] = item });
            }
            return Ok(new JObject { ["took"] = 1, ["errors"] = errors, ["items"] = items });
        }

        // ---- Search

        private Response Search(Alias target, string type, JObject body)
        {
            var sorts = Items(body["sort"]).Select(clause => ((JObject)clause).Properties().First())
                .Select(p => new SortSpec { Field = p.Name, Descending = (string)p.Value["order"] == "desc" }).ToList();
            var explicitSort = sorts.Count > 0;
            if (!explicitSort)
            {
                sorts.Add(new SortSpec { Field = "_score", Descending = true });
            }
            foreach (var sort in sorts.Where(s => s.Field != "_score" && s.Field != "_doc"))
            {
                var field = ResolveField(target.Index, type, sort.Field);
                if (field == null)
                {
                    throw new EsException(400, "query_shard_exception", "No mapping found for [" + sort.Field + "] in order to sort on");
                }
                if (field.Type == "text")
                {
                    throw new EsException(400, "illegal_argument_exception", "Fielddata is disabled on text fields by default. Set fielddata=true on [" + field.Path + "] in order to load fielddata in memory by uninverting the inverted index.");
                }
            }
            var scored = !explicitSort || sorts.Any(s => s.Field == "_score") || (bool?)body["track_scores"] == true;
            var hits = Find(target, type, body["query"], body["post_filter"]);
            foreach (var hit in hits)
            {
                var ctx = new Context { Index = target.Index, Doc = hit.Doc };
                hit.Keys = sorts.Select(s => s.Field == "_score" ? new JValue(hit.Score) : s.Field == "_doc" ? new JValue(hit.Doc.Seq) : SortValue(ctx, s.Field, s.Descending)).ToArray();
            }
            hits.Sort((x, y) =>
            {
                for (var i = 0; i < sorts.Count; i++)
                {
                    var a = x.Keys[i];
                    var b = y.Keys[i];
                    if (a == null || b == null)
                    {
                        if (a != b)
                        {
                            return a == null ? 1 : -1;
                        }
                        continue;
                    }
                    var c = Compare(a, b);
                    if (c != 0)
                    {
                        return sorts[i].Descending ? -c : c;
                    }
                }
                return x.Doc.Seq.CompareTo(y.Doc.Seq);
            });
            // from + size is not bounded here. Elasticsearch refuses a window past
            // index.max_result_window, which is 10000 by default.
            var from = (int?)body["from"] ?? 0;
            var size = (int?)body["size"] ?? 10;
            var results = new JArray();
            foreach (var hit in hits.Skip(Math.Max(from, 0)).Take(Math.Max(size, 0)))
            {
                var result = new JObject
                {
                    ["_index"] = target.Index.Name,
                    ["_type"] = hit.Doc.Type,
                    ["_id"] = hit.Doc.Id,
                    ["_score"] = scored ? new JValue(hit.Score) : JValue.CreateNull(),
                    ["_source"] = hit.Doc.Source.DeepClone()
                };
                if (explicitSort)
                {
                    result["sort"] = new JArray(hit.Keys.Select(k => k ?? JValue.CreateNull()));
                }
                results.Add(result);
            }
            return Ok(new JObject
            {
                ["took"] = 1,
                ["timed_out"] = false,
                ["_shards"] = Shards(),
                ["hits"] = new JObject
                {
                    ["total"] = hits.Count,
                    ["max_score"] = scored && hits.Count > 0 ? new JValue(hits.Max(h => h.Score)) : JValue.CreateNull(),
                    ["hits"] = results
                }
            });
        }

        // Documents of the type (all types when null) that the query, the alias filter and the post filter match. A
        // nested query's path must be mapped nested, whether or not any document is there.
        private List<Hit> Find(Alias target, string type, JToken query, JToken postFilter)
        {
            foreach (var path in new[] { query, postFilter }.Where(q => q != null).SelectMany(q => q.SelectTokens("$..nested.path")).Select(p => (string)p))
            {
                var field = ResolveField(target.Index, type, path);
                if (field?.Type != "nested")
                {
                    throw new EsException(400, "query_shard_exception", field == null ? "[nested] failed to find nested object under path [" + path + "]"
                        : "[nested] nested object under path [" + path + "] is not of nested type");
                }
            }
            var hits = new List<Hit>();
            foreach (var doc in target.Index.Docs.Values.OrderBy(d => d.Seq).ToList())
            {
                if (type != null && doc.Type != type)
                {
                    continue;
                }
                var ctx = new Context { Index = target.Index, Doc = doc };
                var score = query == null ? 1 : Evaluate(query, ctx);
                if (score == null || (target.Filter != null && Evaluate(target.Filter, ctx) == null) || (postFilter != null && Evaluate(postFilter, ctx) == null))
                {
                    continue;
                }
                hits.Add(new Hit { Doc = doc, Score = score.Value });
            }
            return hits;
        }

        private JToken SortValue(Context ctx, string name, bool descending)
        {
            var field = ResolveField(ctx, name);
            JToken best = null;
            foreach (var value in Values(ctx, field).OfType<JValue>())
            {
                decimal number;
                var key = KindOf(field, value) == Kind.Number && TryNumber(value, out number) ? NumberToken(number) : new JValue(TextOf(value));
                if (best == null || Compare(key, best) * (descending ? -1 : 1) < 0)
                {
                    best = key;
                }
            }
            return best;
        }

        private Response UpdateByQuery(Alias target, string type, JObject body)
        {
            var script = (JObject)body["script"];
            var interpreter = new Painless((string)script["inline"]);
            var hits = Find(target, type, body["query"], null);
            foreach (var hit in hits)
            {
                var doc = hit.Doc;
                var source = (JObject)doc.Source.DeepClone();
                interpreter.Run(source, script["params"] as JObject);
                doc.Source = source;
                // The changed source is not checked against the mapping, so a value that
                // Elasticsearch would refuse with mapper_parsing_exception is stored here.
                MapDynamic(target.Index, doc.Type, source);
                doc.Version++;
            }
            return Ok(new JObject { ["took"] = 1, ["timed_out"] = false, ["total"] = hits.Count, ["updated"] = hits.Count, ["failures"] = new JArray() });
        }

        // ---- Queries

        // The forms the client writes: {"match":{"f":{"query":q}}}, {"term":{"f":{"value":v}}}, {"terms":{"f":[...]}},
        // multi_match of type phrase, bool (must, should), nested, query_string and simple_query_string. A field that no
        // mapping holds matches nothing.
        private double? Evaluate(JToken query, Context ctx)
        {
            var property = ((JObject)query).Properties().First();
            var body = property.Value;
            var first = (body as JObject)?.Properties().FirstOrDefault();
            switch (property.Name)
            {
                case "match_all":
                    return 1;
                case "match":
                    return MatchField(ctx, ResolveField(ctx, first.Name), first.Value["query"]);
                case "multi_match":
                    // Every multi_match runs as a phrase match whatever its type says, while
                    // Elasticsearch's default best_fields type matches the words singly.
                    return FieldNames(body["fields"]).Select(name => PhraseField(ctx, ResolveField(ctx, name), body["query"])).Max();
                case "term":
                    return TermMatches(ctx, ResolveField(ctx, first.Name), first.Value["value"]) ? 1 : (double?)null;
                case "terms":
                {
                    var field = ResolveField(ctx, first.Name);
                    return first.Value.Any(v => TermMatches(ctx, field, v)) ? 1 : (double?)null;
                }
                case "bool":
                    return BoolQuery(body, ctx);
                case "nested":
                {
                    var path = (string)body["path"];
                    // A nested match takes the score of its best element, while Elasticsearch's
                    // default score_mode is avg.
                    return Leaves(ctx, path).OfType<JObject>()
                        .Select(element => Evaluate(body["query"], new Context { Index = ctx.Index, Doc = ctx.Doc, Parent = ctx, ScopePath = path, Scope = element }))
                        .Max();
                }
                case "simple_query_string":
                    return QueryString(body, ctx, false);
                case "query_string":
                    return QueryString(body, ctx, true);
                default:
                    throw new EsException(400, "parsing_exception", "no [query] registered for [" + property.Name + "]");
            }
        }

        // Every must clause has to match; without must, at least one should clause.
        private double? BoolQuery(JToken body, Context ctx)
        {
            // filter, must_not and minimum_should_match are not read, so such clauses neither
            // restrict nor score the match as they would in Elasticsearch.
            double score = 0;
            foreach (var clause in Items(body["must"]))
            {
                var s = Evaluate(clause, ctx);
                if (s == null)
                {
                    return null;
                }
                score += s.Value;
            }
            var should = Items(body["should"]).ToList();
            var matched = 0;
            foreach (var clause in should)
            {
                var s = Evaluate(clause, ctx);
                if (s != null)
                {
                    matched++;
                    score += s.Value;
                }
            }
            return body["must"] == null && should.Count > 0 && matched == 0 ? null : (double?)score;
        }

        // Whitespace-separated terms, any of which may match (the default operator "or"). A term with wildcards
        // (query_string: * and ?, simple_query_string: a trailing *) is matched against the field's tokens, other terms
        // are analyzed like match.
        private double? QueryString(JToken body, Context ctx, bool full)
        {
            var fields = FieldNames(body["fields"]);
            var matched = 0;
            // Operators, quotes and field:value syntax are read as plain terms. default_operator
            // and analyze_wildcard are not read, so terms always combine with or. A body without
            // fields matches nothing, where Elasticsearch falls back to its default field.
            var terms = ((string)body["query"]).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            foreach (var text in terms)
            {
                var wildcard = full ? text.IndexOfAny(new[] { '*', '?' }) >= 0 : text.EndsWith("*", StringComparison.Ordinal);
                var pattern = new Regex("^" + Regex.Escape(text.ToLowerInvariant()).Replace("\\*", ".*").Replace("\\?", ".") + "$");
                var found = fields.Any(name =>
                {
                    var field = ResolveField(ctx, name);
                    return wildcard
                        ? Values(ctx, field).Any(v => IndexTokens(ctx.Index, field, KindOf(field, v), v).Any(t => pattern.IsMatch(t.Term)))
                        : MatchField(ctx, field, text) != null;
                });
                matched += found ? 1 : 0;
            }
            return matched > 0 ? matched : (double?)null;
        }

        private double? MatchField(Context ctx, Field field, JToken text)
        {
            var found = new HashSet<string>();
            foreach (var value in Values(ctx, field))
            {
                var kind = KindOf(field, value);
                var docTerms = new HashSet<string>(IndexTokens(ctx.Index, field, kind, value).Select(t => t.Term));
                found.UnionWith(QueryTokens(ctx.Index, field, kind, text).Select(t => t.Term).Where(docTerms.Contains));
            }
            // The score is the count of distinct query terms found, not the BM25 relevance that
            // Elasticsearch 5 computes, so scores and the order they give can differ.
            return found.Count == 0 ? null : (double?)found.Count;
        }

        // The query's tokens must appear at consecutive positions (tokens sharing a position are alternatives).
        private double? PhraseField(Context ctx, Field field, JToken text)
        {
            foreach (var value in Values(ctx, field))
            {
                var kind = KindOf(field, value);
                var query = QueryTokens(ctx.Index, field, kind, text);
                if (query.Count == 0)
                {
                    continue;
                }
                var doc = IndexTokens(ctx.Index, field, kind, value);
                var first = query.Min(t => t.Position);
                var groups = query.GroupBy(t => t.Position).ToList();
                foreach (var start in doc.Select(t => t.Position).Distinct())
                {
                    if (groups.All(g => doc.Any(d => d.Position == start + g.Key - first && g.Any(q => q.Term == d.Term))))
                    {
                        return query.Count;
                    }
                }
            }
            return null;
        }

        // Term-level match: not analyzed; a text field's tokens compare case-sensitively, numbers compare as numbers.
        private bool TermMatches(Context ctx, Field field, JToken term)
        {
            return Values(ctx, field).Any(value =>
            {
                var kind = KindOf(field, value);
                var wanted = kind == Kind.Text ? TextOf(term) : TermOf(kind, term);
                return IndexTokens(ctx.Index, field, kind, value).Any(t => t.Term == wanted);
            });
        }

        private static List<string> FieldNames(JToken fields)
        {
            return Items(fields).Select(t => (string)t).ToList();
        }

        // ---- Fields, values and analysis

        private static Field ResolveField(Context ctx, string name)
        {
            return ResolveField(ctx.Index, ctx.Doc.Type, name);
        }

        // The field as a mapping of the index holds it (the type's own mapping first), or null where none does.
        private static Field ResolveField(Index index, string type, string name)
        {
            var segments = name.Split('.');
            foreach (var mapping in index.Mappings.OrderBy(m => m.Key == type ? 0 : 1).Select(m => m.Value))
            {
                var current = mapping["properties"] as JObject;
                for (var i = 0; current != null && i < segments.Length; i++)
                {
                    var def = current[segments[i]] as JObject;
                    if (def == null)
                    {
                        break;
                    }
                    if (i == segments.Length - 1)
                    {
                        return MappedField(name, def);
                    }
                    var next = def["properties"] as JObject;
                    var sub = def["fields"]?[segments[i + 1]] as JObject;
                    if (i == segments.Length - 2 && sub != null && next?[segments[i + 1]] == null)
                    {
                        return MappedField(string.Join(".", segments, 0, i + 1), sub);
                    }
                    current = next;
                }
            }
            return null;
        }

        private static Field MappedField(string path, JObject def)
        {
            return new Field { Path = path, Type = (string)def["type"], Analyzer = (string)def["analyzer"], SearchAnalyzer = (string)def["search_analyzer"] };
        }

        private static Kind KindOf(Field field, JToken value)
        {
            if (!(value is JValue))
            {
                return Kind.Other;
            }
            // A date falls to Keyword, so dates match and sort as their stored text, while
            // Elasticsearch parses them and compares instants.
            switch (field.Type)
            {
                case "text":
                    return Kind.Text;
                case "boolean":
                    return Kind.Bool;
                default:
                    return NumericTypes.Contains(field.Type) ? Kind.Number : Kind.Keyword;
            }
        }

        private static List<JToken> Values(Context ctx, Field field)
        {
            return field == null ? new List<JToken>() : Leaves(ctx, field.Path);
        }

        // Values at a dotted path; inside a nested query, paths under the nested path start at the current element.
        private static List<JToken> Leaves(Context ctx, string path)
        {
            var result = new List<JToken>();
            for (var c = ctx; c != null; c = c.Parent)
            {
                if (c.ScopePath == null)
                {
                    Walk(c.Doc.Source, path.Split('.'), 0, result);
                    break;
                }
                if (path == c.ScopePath || path.StartsWith(c.ScopePath + ".", StringComparison.Ordinal))
                {
                    var rest = path.Length == c.ScopePath.Length ? new string[0] : path.Substring(c.ScopePath.Length + 1).Split('.');
                    Walk(c.Scope, rest, 0, result);
                    break;
                }
            }
            return result;
        }

        private static void Walk(JToken token, string[] segments, int i, List<JToken> result)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return;
            }
            if (token is JArray)
            {
                foreach (var item in (JArray)token)
                {
                    Walk(item, segments, i, result);
                }
            }
            else if (i == segments.Length)
            {
                result.Add(token);
            }
            else if (token is JObject)
            {
                Walk(token[segments[i]], segments, i + 1, result);
            }
        }

        private static List<Token> IndexTokens(Index index, Field field, Kind kind, JToken value)
        {
            return Tokens(index, field.Analyzer, kind, value);
        }

        private static List<Token> QueryTokens(Index index, Field field, Kind kind, JToken text)
        {
            // When the mapping sets no search_analyzer, query text goes through standard analysis
            // here, whereas Elasticsearch then searches with the field's own analyzer.
            return Tokens(index, field.SearchAnalyzer, kind, text);
        }

        // Text is analyzed; other kinds give the whole value as one term (numbers normalized).
        private static List<Token> Tokens(Index index, string analyzer, Kind kind, JToken value)
        {
            if (kind == Kind.Other || value == null)
            {
                return new List<Token>();
            }
            // A keyword value is one term whatever its length: ignore_above from the mapping is
            // not applied, though Elasticsearch leaves longer values unindexed.
            return kind == Kind.Text ? Analyze(index, analyzer, TextOf(value)) : new List<Token> { new Token(TermOf(kind, value), 0) };
        }

        // Word runs, then a custom analyzer's lowercase and edge_ngram filters (others pass tokens through);
        // any analyzer the index doesn't define is standard: word runs, lowercased.
        private static List<Token> Analyze(Index index, string name, string text)
        {
            var def = name == null ? null : index.Analysis?["analyzer"]?[name] as JObject;
            // A custom analyzer's tokenizer and char_filter are not read, so text is always split
            // into these word runs.
            var tokens = Regex.Matches(text, @"[\p{L}\p{N}\p{M}_]+").Cast<Match>().Select((word, i) => new Token(word.Value, i)).ToList();
            foreach (var filter in def == null ? new List<string> { "lowercase" } : Items(def["filter"]).Select(f => (string)f).ToList())
            {
                var filterDef = index.Analysis?["filter"]?[filter] as JObject;
                var filterType = filterDef == null ? filter : (string)filterDef["type"];
                if (filterType == "lowercase")
                {
                    tokens = tokens.Select(t => new Token(t.Term.ToLowerInvariant(), t.Position)).ToList();
                }
                else if (filterType == "edge_ngram")
                {
                    var min = (int)filterDef["min_gram"];
                    var max = (int)filterDef["max_gram"];
                    tokens = tokens.SelectMany(t => Enumerable.Range(min, Math.Max(0, Math.Min(max, t.Term.Length) - min + 1))
                        .Select(length => new Token(t.Term.Substring(0, length), t.Position))).ToList();
                }
            }
            return tokens;
        }

        // ---- JSON helpers

        private static JToken ParseJson(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        private static JObject Json(string body)
        {
            return string.IsNullOrWhiteSpace(body) ? null : (JObject)ParseJson(body);
        }

        private static IEnumerable<JToken> Items(JToken array)
        {
            return (IEnumerable<JToken>)(array as JArray) ?? Enumerable.Empty<JToken>();
        }

        private static bool IsNumber(JToken token)
        {
            return token != null && (token.Type == JTokenType.Integer || token.Type == JTokenType.Float);
        }

        private static bool TryNumber(JToken token, out decimal number)
        {
            number = 0;
            if (IsNumber(token))
            {
                try
                {
                    number = Convert.ToDecimal(((JValue)token).Value, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return token != null && token.Type == JTokenType.String
                && decimal.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static JValue NumberToken(decimal number)
        {
            var integral = number == decimal.Truncate(number) && number >= long.MinValue && number <= long.MaxValue;
            return integral ? new JValue((long)number) : new JValue((double)number);
        }

        private static string TextOf(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Boolean)
            {
                return (bool)token ? "true" : "false";
            }
            return IsNumber(token) ? TermOf(Kind.Number, token) : token is JValue ? (string)token : token.ToString(Formatting.None);
        }

        private static string TermOf(Kind kind, JToken token)
        {
            decimal number;
            return kind == Kind.Number && TryNumber(token, out number) ? Normalize(number) : TextOf(token);
        }

        private static string Normalize(decimal number)
        {
            return (number / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
        }

        private static int Compare(JToken a, JToken b)
        {
            decimal x, y;
            if (IsNumber(a) && IsNumber(b) && TryNumber(a, out x) && TryNumber(b, out y))
            {
                return x.CompareTo(y);
            }
            return string.CompareOrdinal(TextOf(a), TextOf(b));
        }

        private static string Key(string type, string id)
        {
            return type + "\u0000" + id;
        }

        private static JObject Shards()
        {
            return new JObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 };
        }

        private static Response Ok(JToken body)
        {
            return new Response(200, body);
        }

        private static Response Exists(bool exists)
        {
            return new Response(exists ? 200 : 404, null);
        }

        private static JObject ErrorBody(string type, string reason, int status)
        {
            var cause = new JObject { ["type"] = type, ["reason"] = reason };
            return new JObject
            {
                ["error"] = new JObject { ["root_cause"] = new JArray(cause), ["type"] = type, ["reason"] = reason },
                ["status"] = status
            };
        }

        // ---- Painless

        // Interprets the painless subset of this library's update-by-query scripts: `def x = expr;`, assignments to
        // dotted paths rooted at ctx._source or a local, `if (cond) {...}` with `==`, `!=` and `&&`, null and paths.
        // It walks the tokens directly; a branch not taken is parsed without effect. Anything else is a script error.
        private sealed class Painless
        {
            private static readonly Regex TokenPattern = new Regex(@"(?<t>[A-Za-z_]\w*|==|!=|&&|[=(){};.])|(?<bad>\S)");
            private readonly List<string> _tokens = new List<string>();
            private int _position;
            private JObject _source;
            private JObject _params;
            private Dictionary<string, JToken> _locals;

            public Painless(string code)
            {
                foreach (Match match in TokenPattern.Matches(code))
                {
                    if (match.Groups["bad"].Success)
                    {
                        throw Error("unexpected character [" + match.Value + "]");
                    }
                    _tokens.Add(match.Value);
                }
            }

            public void Run(JObject source, JObject parameters)
            {
                _source = source;
                _params = parameters ?? new JObject();
                _locals = new Dictionary<string, JToken>();
                _position = 0;
                while (Peek() != null)
                {
                    Statement(true);
                }
            }

            private void Statement(bool run)
            {
                if (Accept("{"))
                {
                    while (!Accept("}"))
                    {
                        if (Peek() == null)
                        {
                            throw Error("missing [}]");
                        }
                        Statement(run);
                    }
                    return;
                }
                if (Accept("if"))
                {
                    Expect("(");
                    var condition = Expression(run);
                    Expect(")");
                    Statement(run && Truthy(condition));
                    return;
                }
                var declaration = Peek() == "def";
                var path = Path(declaration ? 1 : 0);
                Expect("=");
                var value = Expression(run);
                if (run && declaration)
                {
                    _locals[path[0]] = value;
                }
                else if (run)
                {
                    Assign(path, value);
                }
                if (!Accept(";") && Peek() != "}" && Peek() != null)
                {
                    throw Error("unexpected token [" + Peek() + "], expected [;]");
                }
            }

            private JToken Expression(bool run)
            {
                var left = Comparison(run);
                while (Accept("&&"))
                {
                    var rest = run && Truthy(left);
                    var right = Comparison(rest);
                    left = run ? new JValue(rest && Truthy(right)) : null;
                }
                return left;
            }

            private JToken Comparison(bool run)
            {
                var left = Primary(run);
                var op = Peek();
                if (op != "==" && op != "!=")
                {
                    return left;
                }
                _position++;
                var right = Primary(run);
                return run ? new JValue(Same(left, right) == (op == "==")) : null;
            }

            private JToken Primary(bool run)
            {
                if (Accept("null"))
                {
                    return null;
                }
                var path = Path(0);
                return run ? Read(path) : null;
            }

            // A dotted name after skipping `skip` tokens (1 for `def`).
            private List<string> Path(int skip)
            {
                _position += skip;
                var path = new List<string> { Name() };
                while (Accept("."))
                {
                    path.Add(Name());
                }
                return path;
            }

            private JToken Root(List<string> path, out int used)
            {
                JToken local;
                used = 2;
                if (path[0] == "ctx" && path.Count > 1 && path[1] == "_source")
                {
                    return _source;
                }
                used = 1;
                if (path[0] == "params")
                {
                    return _params;
                }
                if (_locals.TryGetValue(path[0], out local))
                {
                    return local;
                }
                throw Error("cannot resolve symbol [" + string.Join(".", path) + "]");
            }

            private JToken Read(List<string> path)
            {
                int used;
                var current = Root(path, out used);
                for (var i = used; i < path.Count && current != null; i++)
                {
                    current = (current as JObject)?[path[i]];
                }
                return current == null || current.Type == JTokenType.Null ? null : current;
            }

            // Assigns through the path; a missing or null intermediate object is created.
            private void Assign(List<string> path, JToken value)
            {
                int used;
                var current = Root(path, out used);
                if (used == path.Count)
                {
                    throw Error("cannot assign to [" + string.Join(".", path) + "]");
                }
                for (var i = used; i < path.Count - 1 && current is JObject; i++)
                {
                    var next = current[path[i]];
                    if (next == null || next.Type == JTokenType.Null)
                    {
                        current[path[i]] = next = new JObject();
                    }
                    current = next;
                }
                var target = current as JObject ?? throw Error("cannot assign [" + string.Join(".", path) + "] through a null or non-object value");
                target[path[path.Count - 1]] = value == null ? JValue.CreateNull() : value.DeepClone();
            }

            private static bool Same(JToken a, JToken b)
            {
                if (a == null || b == null)
                {
                    return a == null && b == null;
                }
                return IsNumber(a) && IsNumber(b) ? Compare(a, b) == 0 : JToken.DeepEquals(a, b);
            }

            private bool Truthy(JToken value)
            {
                if (value == null || value.Type != JTokenType.Boolean)
                {
                    throw Error("cannot cast [" + (TextOf(value) ?? "null") + "] to boolean");
                }
                return (bool)value;
            }

            private string Name()
            {
                var token = Peek();
                if (token == null || !(char.IsLetter(token[0]) || token[0] == '_'))
                {
                    throw Error("unexpected token [" + (token ?? "end of script") + "], expected a name");
                }
                _position++;
                return token;
            }

            private string Peek()
            {
                return _position < _tokens.Count ? _tokens[_position] : null;
            }

            private bool Accept(string token)
            {
                if (Peek() != token)
                {
                    return false;
                }
                _position++;
                return true;
            }

            private void Expect(string token)
            {
                if (!Accept(token))
                {
                    throw Error("unexpected token [" + (Peek() ?? "end of script") + "], expected [" + token + "]");
                }
            }

            private static EsException Error(string message)
            {
                return new EsException(400, "script_exception", "painless: " + message);
            }
        }

        // ---- Types

        private enum Kind
        {
            Text,
            Keyword,
            Number,
            Bool,
            Other
        }

        private sealed class Index
        {
            public readonly Dictionary<string, JObject> Mappings = new Dictionary<string, JObject>();
            public readonly Dictionary<string, Document> Docs = new Dictionary<string, Document>();
            public readonly string Name;
            public JObject Analysis;

            public Index(string name)
            {
                Name = name;
            }
        }

        private sealed class Document
        {
            public string Type;
            public string Id;
            public long Version;
            public long Seq;
            public JObject Source;
        }

        // An alias, or the plain index when Filter is null.
        private sealed class Alias
        {
            public Index Index;
            public JToken Filter;
        }

        private sealed class Field
        {
            public string Path;
            public string Type;
            public string Analyzer;
            public string SearchAnalyzer;
        }

        private sealed class Context
        {
            public Index Index;
            public Document Doc;
            public Context Parent;
            public string ScopePath;
            public JToken Scope;
        }

        private sealed class Token
        {
            public readonly string Term;
            public readonly int Position;

            public Token(string term, int position)
            {
                Term = term;
                Position = position;
            }
        }

        private sealed class Hit
        {
            public Document Doc;
            public double Score;
            public JToken[] Keys;
        }

        private sealed class SortSpec
        {
            public string Field;
            public bool Descending;
        }

        private sealed class Response
        {
            public readonly int Status;
            public readonly JToken Body;

            public Response(int status, JToken body)
            {
                Status = status;
                Body = body;
            }
        }

        private sealed class EsException : Exception
        {
            public readonly int Status;
            public readonly string Type;

            public EsException(int status, string type, string message)
                : base(message)
            {
                Status = status;
                Type = type;
            }
        }
    }
}

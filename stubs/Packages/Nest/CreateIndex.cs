// Part of the replacement for NEST 5.x: index creation with settings and analysis, typed
// mappings put on an index, and AutoMap of a model's public properties.
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Nest
{
    /// <summary>
    /// Only Front is defined here; NEST's EdgeNGramSide also has Back.
    /// </summary>
    public enum EdgeNGramSide
    {
        Front
    }

    /// <summary>
    /// Collects the JSON object that a fluent descriptor describes.
    /// </summary>
    public abstract class JsonDescriptor<TSelf> where TSelf : JsonDescriptor<TSelf>
    {
        internal JObject Json { get; } = new JObject();

        protected TSelf Set(string key, JToken value)
        {
            Json[key] = value;
            return (TSelf)this;
        }

        protected static JObject Build<TDescriptor>(Func<TDescriptor, TDescriptor> selector) where TDescriptor : JsonDescriptor<TDescriptor>, new()
        {
            return selector(new TDescriptor()).Json;
        }
    }

    /// <summary>
    /// Holds only settings, while NEST's CreateIndexDescriptor also takes mappings and aliases.
    /// </summary>
    public class CreateIndexDescriptor : JsonDescriptor<CreateIndexDescriptor>
    {
        public CreateIndexDescriptor Settings(Func<IndexSettingsDescriptor, IndexSettingsDescriptor> settings) => Set("settings", Build(settings));
    }

    public class IndexSettingsDescriptor : JsonDescriptor<IndexSettingsDescriptor>
    {
        public IndexSettingsDescriptor NumberOfShards(int shards) => Set("number_of_shards", shards);
        public IndexSettingsDescriptor NumberOfReplicas(int replicas) => Set("number_of_replicas", replicas);
        public IndexSettingsDescriptor Analysis(Func<AnalysisDescriptor, AnalysisDescriptor> analysis) => Set("analysis", Build(analysis));
    }

    /// <summary>
    /// Offers only token filters and analyzers, while NEST's analysis descriptor also defines
    /// tokenizers and char filters.
    /// </summary>
    public class AnalysisDescriptor : JsonDescriptor<AnalysisDescriptor>
    {
        public AnalysisDescriptor TokenFilters(Func<TokenFiltersDescriptor, TokenFiltersDescriptor> filters) => Set("filter", Build(filters));
        public AnalysisDescriptor Analyzers(Func<AnalyzersDescriptor, AnalyzersDescriptor> analyzers) => Set("analyzer", Build(analyzers));
    }

    /// <summary>
    /// Only edge_ngram and stop filters can be added here, a small part of the token filters NEST
    /// offers.
    /// </summary>
    public class TokenFiltersDescriptor : JsonDescriptor<TokenFiltersDescriptor>
    {
        public TokenFiltersDescriptor EdgeNGram(string name, Func<EdgeNGramTokenFilterDescriptor, EdgeNGramTokenFilterDescriptor> filter) => Set(name, Build(filter));
        public TokenFiltersDescriptor Stop(string name, Func<StopTokenFilterDescriptor, StopTokenFilterDescriptor> filter) => Set(name, Build(filter));
    }

    public class EdgeNGramTokenFilterDescriptor : JsonDescriptor<EdgeNGramTokenFilterDescriptor>
    {
        public EdgeNGramTokenFilterDescriptor()
        {
            Set("type", "edge_ngram");
        }

        public EdgeNGramTokenFilterDescriptor MinGram(int minGram) => Set("min_gram", minGram);
        public EdgeNGramTokenFilterDescriptor MaxGram(int maxGram) => Set("max_gram", maxGram);
        public EdgeNGramTokenFilterDescriptor Side(EdgeNGramSide side) => Set("side", QueryBase.Lower(side));
    }

    public class StopTokenFilterDescriptor : JsonDescriptor<StopTokenFilterDescriptor>
    {
        public StopTokenFilterDescriptor()
        {
            Set("type", "stop");
        }

        /// <summary>
        /// A name such as "_thai_" names a predefined list.
        /// </summary>
        public StopTokenFilterDescriptor StopWords(string words) => Set("stopwords", words);
        public StopTokenFilterDescriptor RemoveTrailing(bool removeTrailing = true) => Set("remove_trailing", removeTrailing);
    }

    public class AnalyzersDescriptor : JsonDescriptor<AnalyzersDescriptor>
    {
        public AnalyzersDescriptor Custom(string name, Func<CustomAnalyzerDescriptor, CustomAnalyzerDescriptor> analyzer) => Set(name, Build(analyzer));
    }

    public class CustomAnalyzerDescriptor : JsonDescriptor<CustomAnalyzerDescriptor>
    {
        public CustomAnalyzerDescriptor()
        {
            Set("type", "custom");
        }

        public CustomAnalyzerDescriptor Tokenizer(string tokenizer) => Set("tokenizer", tokenizer);
        public CustomAnalyzerDescriptor Filters(params string[] filters) => Set("filter", new JArray(filters));
    }

    public class PutMappingDescriptor<T> : JsonDescriptor<PutMappingDescriptor<T>>
    {
        private readonly PropertiesDescriptor<T> _properties = new PropertiesDescriptor<T>();

        public PutMappingDescriptor()
        {
            Set("properties", _properties.Json);
        }

        internal string IndexName { get; private set; }

        public PutMappingDescriptor<T> Index(Indices index)
        {
            IndexName = index.ToString();
            return this;
        }

        public PutMappingDescriptor<T> AllField(Func<AllFieldDescriptor, AllFieldDescriptor> allField) => Set("_all", Build(allField));

        public PutMappingDescriptor<T> Properties(Func<PropertiesDescriptor<T>, PropertiesDescriptor<T>> properties)
        {
            properties(_properties);
            return this;
        }

        public PutMappingDescriptor<T> AutoMap(int maxRecursion = 0)
        {
            _properties.AutoMap(maxRecursion);
            return this;
        }
    }

    public class AllFieldDescriptor : JsonDescriptor<AllFieldDescriptor>
    {
        public AllFieldDescriptor Enabled(bool enabled = true) => Set("enabled", enabled);
        public AllFieldDescriptor Store(bool store = true) => Set("store", store);
    }

    public class PropertiesDescriptor<T> : JsonDescriptor<PropertiesDescriptor<T>>
    {
        public PropertiesDescriptor<T> Text(Func<TextPropertyDescriptor<T>, TextPropertyDescriptor<T>> property) => Add(property(new TextPropertyDescriptor<T>()));
        public PropertiesDescriptor<T> Completion(Func<CompletionPropertyDescriptor<T>, CompletionPropertyDescriptor<T>> property) => Add(property(new CompletionPropertyDescriptor<T>()));
        public PropertiesDescriptor<T> Keyword(Func<KeywordPropertyDescriptor<T>, KeywordPropertyDescriptor<T>> property) => Add(property(new KeywordPropertyDescriptor<T>()));
        public PropertiesDescriptor<T> Nested<TChild>(Func<NestedPropertyDescriptor<T, TChild>, NestedPropertyDescriptor<T, TChild>> property) => Add(property(new NestedPropertyDescriptor<T, TChild>()));

        /// <summary>
        /// Maps T's public properties, objects down to maxRecursion levels; a property named
        /// explicitly replaces the inferred one whole.
        /// </summary>
        public PropertiesDescriptor<T> AutoMap(int maxRecursion = 0)
        {
            foreach (var property in AutoProperties(typeof(T), maxRecursion, 0).Properties())
            {
                if (Json[property.Name] == null)
                {
                    Json[property.Name] = property.Value;
                }
            }
            return this;
        }

        private static JObject AutoProperties(Type type, int maxRecursion, int depth)
        {
            var properties = new JObject();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                properties[Infer.PropertyName(property)] = AutoProperty(property.PropertyType, maxRecursion, depth);
            }
            return properties;
        }

        private static JObject AutoProperty(Type type, int maxRecursion, int depth)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type))
            {
                return AutoProperty(type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object), maxRecursion, depth);
            }
            if (type == typeof(string))
            {
                return JObject.FromObject(new { type = "text", fields = new { keyword = new { type = "keyword", ignore_above = 256 } } });
            }
            // Unlike NEST's AutoMap, which maps short to short and byte to byte, this stub maps
            // both to integer.
            var simple = type.IsEnum || type == typeof(int) || type == typeof(short) || type == typeof(byte) ? "integer"
                : type == typeof(long) ? "long"
                : type == typeof(decimal) || type == typeof(double) ? "double"
                : type == typeof(float) ? "float"
                : type == typeof(bool) ? "boolean"
                : type == typeof(DateTime) ? "date"
                : null;
            if (simple != null)
            {
                return new JObject(new JProperty("type", simple));
            }
            var json = new JObject(new JProperty("type", "object"));
            if (depth < maxRecursion)
            {
                json["properties"] = AutoProperties(type, maxRecursion, depth + 1);
            }
            return json;
        }

        private PropertiesDescriptor<T> Add<TProperty>(PropertyDescriptorBase<TProperty> property) where TProperty : PropertyDescriptorBase<TProperty>
        {
            return Set(property.PropertyName, property.Json);
        }
    }

    public abstract class PropertyDescriptorBase<TSelf> : JsonDescriptor<TSelf> where TSelf : PropertyDescriptorBase<TSelf>
    {
        protected PropertyDescriptorBase(string type)
        {
            Set("type", type);
        }

        internal string PropertyName { get; private set; }

        /// <summary>
        /// Takes only a string, whereas NEST's Name also accepts an expression that selects a
        /// property of T.
        /// </summary>
        public TSelf Name(string name)
        {
            PropertyName = name;
            return (TSelf)this;
        }

        public TSelf Analyzer(string analyzer) => Set("analyzer", analyzer);
        public TSelf SearchAnalyzer(string analyzer) => Set("search_analyzer", analyzer);
    }

    public class TextPropertyDescriptor<T> : PropertyDescriptorBase<TextPropertyDescriptor<T>>
    {
        public TextPropertyDescriptor() : base("text")
        {
        }

        public TextPropertyDescriptor<T> Fields(Func<PropertiesDescriptor<T>, PropertiesDescriptor<T>> fields) => Set("fields", fields(new PropertiesDescriptor<T>()).Json);
    }

    public class KeywordPropertyDescriptor<T> : PropertyDescriptorBase<KeywordPropertyDescriptor<T>>
    {
        public KeywordPropertyDescriptor() : base("keyword")
        {
        }
    }

    /// <summary>
    /// Without properties of its own, a nested object's fields are mapped dynamically.
    /// </summary>
    public class NestedPropertyDescriptor<TParent, TChild> : PropertyDescriptorBase<NestedPropertyDescriptor<TParent, TChild>>
    {
        /// <summary>
        /// NEST's nested descriptor also offers Properties and AutoMap for the nested object's
        /// fields; this stub offers neither.
        /// </summary>
        public NestedPropertyDescriptor() : base("nested")
        {
        }
    }

    public class CompletionPropertyDescriptor<T> : PropertyDescriptorBase<CompletionPropertyDescriptor<T>>
    {
        public CompletionPropertyDescriptor() : base("completion")
        {
        }
    }
}

// Part of the replacement for NEST 5.x, which no package registry serves here (only 7.x, whose
// typeless API doesn't fit this library): names of fields, indices, types and ids.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Nest
{
    public class Field
    {
        public Field(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static implicit operator Field(string name)
        {
            return name == null ? null : new Field(name);
        }
    }

    public class Fields
    {
        internal Fields(IEnumerable<Field> fields)
        {
            List = fields.ToList();
        }

        internal List<Field> List { get; private set; }

        public static implicit operator Fields(string name)
        {
            return new Fields(new Field[] { name });
        }

        public static implicit operator Fields(Field[] fields)
        {
            return new Fields(fields);
        }
    }

    public static class Infer
    {
        private static readonly NamingStrategy CamelCase = new CamelCaseNamingStrategy();

        internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = CamelCase },
            NullValueHandling = NullValueHandling.Ignore
        };

        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(SerializerSettings);

        public static Field Field<T>(Expression<Func<T, object>> path)
        {
            return new Field(FieldName(path.Body));
        }

        public static Fields Fields<T>(params Expression<Func<T, object>>[] paths)
        {
            return new Fields(paths.Select(Field));
        }

        /// <summary>
        /// The JSON name of a member: its [JsonProperty] name, else the name in camelCase.
        /// </summary>
        internal static string PropertyName(MemberInfo member)
        {
            var attribute = member.GetCustomAttribute<JsonPropertyAttribute>();
            // Only [JsonProperty] renames a member here, whereas NEST 5 also takes names from its
            // own mapping attributes and from a field name inferrer set on the connection.
            return attribute?.PropertyName ?? CamelCase.GetPropertyName(member.Name, false);
        }

        private static string FieldName(Expression expression)
        {
            switch (expression)
            {
                case UnaryExpression unary when unary.NodeType == ExpressionType.Convert:
                    return FieldName(unary.Operand);
                case MethodCallExpression call when call.Method.Name == nameof(SuffixExtensions.Suffix):
                    var suffix = Expression.Lambda(call.Arguments[1]).Compile().DynamicInvoke();
                    return FieldName(call.Arguments[0]) + "." + suffix;
                case MemberExpression member when member.Expression is ParameterExpression:
                    return PropertyName(member.Member);
                case MemberExpression member:
                    return FieldName(member.Expression) + "." + PropertyName(member.Member);
                default:
                    throw new ArgumentException("Not a field path: " + expression);
            }
        }
    }

    public static class SuffixExtensions
    {
        /// <summary>
        /// Marks a subfield inside a field expression: c => c.Name.Suffix("keyword") is "name.keyword".
        /// </summary>
        public static object Suffix(this object @object, string suffix)
        {
            throw new NotSupportedException("Suffix is only read inside field expressions");
        }
    }

    public class IndexName
    {
        public string Name { get; set; }

        public static implicit operator IndexName(string name)
        {
            return name == null ? null : new IndexName { Name = name };
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Indices
    {
        private readonly string _names;

        private Indices(string names)
        {
            _names = names;
        }

        public static Indices Index(IndexName index)
        {
            return new Indices(index.Name);
        }

        public static implicit operator Indices(string name)
        {
            return new Indices(name);
        }

        public override string ToString()
        {
            return _names;
        }
    }

    public class TypeName
    {
        public string Name { get; set; }

        public static implicit operator TypeName(string name)
        {
            return new TypeName { Name = name };
        }

        /// <summary>
        /// The type name of a model is its class name in lower case.
        /// </summary>
        public static implicit operator TypeName(Type type)
        {
            // NEST 5 can also take a type's name from an ElasticsearchType attribute or from a
            // type mapping set on the connection; neither is read here.
            return new TypeName { Name = type.Name.ToLowerInvariant() };
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Types
    {
        private readonly TypeName _type;

        private Types(TypeName type)
        {
            _type = type;
        }

        public static implicit operator Types(string name)
        {
            return new Types(name);
        }

        public static implicit operator Types(Type type)
        {
            return new Types(type);
        }

        public override string ToString()
        {
            return _type.Name;
        }
    }

    public class Id
    {
        private readonly string _value;

        public Id(string value)
        {
            _value = value;
        }

        public static implicit operator Id(string value)
        {
            return new Id(value);
        }

        public static implicit operator Id(long value)
        {
            return new Id(value.ToString());
        }

        public override string ToString()
        {
            return _value;
        }
    }
}

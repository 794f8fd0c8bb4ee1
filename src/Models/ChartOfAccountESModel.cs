/*
 * Account record with an ID, a code and local and foreign names; the JsonProperty attributes make
 * Newtonsoft.Json write camel-case keys such as "nameLocal", which match the nested account fields
 * named in the product mapping.
 */
using Nest;
using Newtonsoft.Json;

namespace Dallanix.Elasticsearch.Models
{
    public class ChartOfAccountESModel
    {
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }
        [JsonProperty(PropertyName = "code")]
        public string Code { get; set; }
        [JsonProperty(PropertyName = "nameLocal")]
        public string NameLocal { get; set; }
        [JsonProperty(PropertyName = "nameForeign")]
        public string NameForeign { get; set; }
        public ChartOfAccountESModel() : base()
        {
            
        }
    }
}

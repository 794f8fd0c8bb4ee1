/*
 * Named option with an amount, serialized with lower-case JSON keys; the constructor sets Amount
 * to 1, so an option counts one unless the caller sets it.
 */
using Newtonsoft.Json;

namespace Dallanix.Elasticsearch.Models
{
    public class ItemOptionESModel
    {
        [JsonProperty(PropertyName = "id")]
        public long Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "amount")]
        public int Amount { get; set; }

        public ItemOptionESModel()
        {
            Amount = 1;
        }
    }
}

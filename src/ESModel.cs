namespace Dallanix.Elasticsearch
{
    using Models;
    using Newtonsoft.Json;

    /// <summary>
    /// Base for every index model. Id is the index document key, stored as "id".
    /// </summary>
    public class ESModel
    {
        /// <summary>
		/// PK for object in index
		/// </summary>
		[JsonProperty("id")]
        public string Id { get; set; }
    }

    public static class ESModelExtension
    {
        /// <summary>
        /// Converts the string Id to a number, returning 0 whenever parsing fails. For example,
        /// "123" gives 123, while "abc", null, or "3000000000" (beyond int range even though the
        /// result is long) all give 0. A result of 0 therefore cannot be told apart from a failed
        /// parse.
        /// </summary>
        public static long GetId(this ESModel esModel)
        {
            int documentId;
            var parseResult = int.TryParse(esModel.Id, out documentId);
            if (parseResult)
            {
                return documentId;
            }

            return 0;
        }
    }
}

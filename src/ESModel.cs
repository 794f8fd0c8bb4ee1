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
        /// "123" gives 123 and "3000000000" gives 3000000000, while "abc" or null give 0. A result
        /// of 0 therefore cannot be told apart from a failed parse.
        /// </summary>
        public static long GetId(this ESModel esModel)
        {
            long documentId;
            var parseResult = long.TryParse(esModel.Id, out documentId);
            if (parseResult)
            {
                return documentId;
            }

            return 0;
        }
    }
}

/*
 * Holds a hashtag's name and tags together with a company's document data such as serial, dates,
 * contact, amounts, status and references in both directions. A static extension turns a list of
 * these records into Redis sorted-set entries keyed by the normalized name.
 */
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallanix.Elasticsearch.Models
{
    public class HashtagESModel : ESModel
    {
        public string Name { get; set; }
        public System.Collections.Generic.IEnumerable<string> Tags { get; set; }
        public HashtagESModel() : base()
        {

        }
        public string DocumentSerial { get; set; }
        public DateTime PublishedOn { get; set; }
        public long CompanyId { get; set; }
        public DateTime DocumentDate { get; set; }
        public decimal WithHeld { get; set; }
        public long ContactId { get; set; }
        public long? SalesId { get; set; }
        public List<DocumentReferenceESModel> ReferencedToMe { get; set; }
        public List<DocumentReferenceESModel> ReferencedByMe { get; set; }
        public int StatusInt { get; set; }
        public decimal VATValue { get; set; }
        public decimal Value { get; set; }
        public decimal Collected { get; set; }
        public int? PaymentMethod { get; set; }
        public string ContactName { get; set; }
        public DocumentTypes DocumentType { get; set; }

        /// <summary>
        /// Returns the company ID as text, for example 42 gives "42", the same form
        /// ProductIndexingService uses as the company alias name.
        /// </summary>
        public static string GetIndexPath(long companyId)
        {
            return companyId.ToString();
        }

    }

    public static class HashTagRedisModelExtensions
    {
        /// <summary>
        /// Drops records whose name is null, empty or whitespace, then trims and lower-cases the
        /// rest, so " Sale " becomes "sale"; every entry gets score 0, so a sorted set holding them
        /// orders by name alone, and duplicate names stay in the returned list.
        /// </summary>
        public static List<SortedSetEntry> ToRedisNameIndex(this List<HashtagESModel> _models)
        {
            return _models.Where(c => !string.IsNullOrWhiteSpace(c.Name)).Select(m => new SortedSetEntry(m.Name.Trim().ToLower(), 0)).ToList();
        }
    }

}

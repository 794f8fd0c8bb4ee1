/*
 * Plain media record of an ID, a description and a URL.
 */
namespace Dallanix.Elasticsearch.Models
{
    public class MediaESModel
    {
        public long Id { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
    }
}

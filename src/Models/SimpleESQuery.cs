/*
 * Query carriers built on SimpleQuery: one adds a query string and the NEST fields to search, the
 * other also adds a document type.
 */
using Nest;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch.Models
{
    public class SimpleESQuery : SimpleQuery
    {
        public string QueryString { get; set; }
        public List<Field> Fields { get; set; }
        public SimpleESQuery() : base()
        {

        }
    }

    public class SimpleESDocumentQuery : SimpleESQuery
    {
        public DocumentTypes DocumentType { get; set; }
        public SimpleESDocumentQuery() : base()
        {

        }
    }
}

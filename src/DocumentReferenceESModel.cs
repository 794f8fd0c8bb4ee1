/*
 * Records one link between two documents of a company: it names the referenced document and the
 * referring one by id, type and serial, with a deletion flag and a link type. It also supplies a
 * comparer that matches links only by their inherited Id.
 */
namespace Dallanix.Elasticsearch
{
    using Dallanix.Elasticsearch.Interfaces.Models;
    using System;
    using System.Collections.Generic;

    public class DocumentReferenceESModel : ESModel, IESModel
    {
        public long CompanyId { get; set; }

        public long ReferenceId { get; set; }
        public DocumentTypes ReferenceDocumentType { get; set; }
        public string ReferenceDocumentSerial { get; set; }

        public long DocumentId { get; set; }
        public DocumentTypes DocumentType { get; set; }
        public string DocumentSerial { get; set; }

        public bool IsDelete { get; set; }

        public DocumentReferenceTypes Type { get; set; }
    }

    public class DocumentReferenceComparer : IEqualityComparer<DocumentReferenceESModel>
    {
        /// <summary>
        /// Ids "ab" and "AB" count as equal, and GetHashCode uses the same case-insensitive
        /// comparer, so hashed sets and Distinct agree with Equals.
        /// </summary>
        public bool Equals(DocumentReferenceESModel x, DocumentReferenceESModel y)
        {
            if (String.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        public int GetHashCode(DocumentReferenceESModel obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id);
        }
    }
}

/*
 * Extends the generic handler for DocumentESModel types with a DocumentTypes-scoped IsTakeEs and
 * deletions by one id or many.
 */
using Dallanix.Elasticsearch.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dallanix.Elasticsearch.Interfaces
{
    public interface IDocumentESHandler<T> : IESHandler<T>
      where T : DocumentESModel
    {
        bool IsTakeEs(DocumentTypes _documentTypes);
        Task<bool> DeleteAsync(DocumentTypes documentTypes, long id);
        Task<bool> DeleteAsync(DocumentTypes documentTypes, IEnumerable<long> id);
    }
}

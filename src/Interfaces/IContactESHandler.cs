/*
 * Extends the generic handler with contact lookups by name or code, singly or in bulk, a media
 * update for one contact, and search filtered by contact type.
 */
using Dallanix.Elasticsearch.Models;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch.Interfaces
{
    public interface IContactESHandler<T> : IESHandler<T>
      where T : ESModel
    {
        T Find(string name);
        List<T> Find(IEnumerable<string> name);
        T FindCode(string contactCode);
        List<T> FindCode(IEnumerable<string> contactCode);
        bool UpdateMedia(long contactId, List<MediaESModel> media);
        List<T> SearchContact(List<ContactTypes> _type, string query = null);
    }
}

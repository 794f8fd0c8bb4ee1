/*
 * Declares a disposable handler that creates, saves, updates and finds AutoIndex entries keyed by
 * company id.
 */
using Dallanix.Elasticsearch.Models.Mongo;
using System;
using System.Collections.Generic;

namespace Dallanix.Elasticsearch.Interfaces.Mongo
{
    public interface IIndexQueueMongoDataHandler : IDisposable
    {
        void CreateDocument(long companyId);

        void SaveDocument(AutoIndex _item);

        void UpdateDocument(long _companyId, AutoIndex _indexQueue);

        List<AutoIndex> Find();

        AutoIndex FindByCompanyId(long companyId);
    }
}

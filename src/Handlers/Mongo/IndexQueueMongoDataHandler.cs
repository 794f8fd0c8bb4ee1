/*
 * Manages AutoIndex records in the IndexQueueAdvanceCollection collection, matched by CompanyId.
 * Each record carries Product, Contact and Document sub-records, and each sub-record has its own
 * status. FindJobs selects records whose chosen sub-record is Pending or Progress. CreateDocument
 * and CreateIndex build a record and insert it through SaveDocument. The UpdateDocument overloads
 * either replace the whole record, set one named property, or set only the Document fields.
 * Failures are rethrown wrapped in a new Exception with a prefixed message rather than returned as
 * false.
 */
using Core.Interface;
using Dallanix.Elasticsearch.Interfaces;
using Dallanix.Elasticsearch.Models.Mongo;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using Dallanix.Elasticsearch.Interfaces.Mongo;

namespace Dallanix.Elasticsearch.Handlers.Mongo
{
    public class IndexQueueMongoDataHandler : IIndexQueueMongoDataHandler
    {
        protected IGLMongoDBContext _context;

        public IndexQueueMongoDataHandler(IGLMongoDBContext context)
        {
            _context = context;
        }

        public List<AutoIndex> FindJobs(IndexDocumentType name = IndexDocumentType.ProductEsModel)
        {
            var queryCollection = _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString());
            // Product is the default filter: a record matches when its Product status is Pending
            // or Progress.
            var checkPendingOrProgressCompany = Builders<AutoIndex>.Filter.Eq(e => e.Product.Status, IndexStatus.Pending) | Builders<AutoIndex>.Filter.Eq(e => e.Product.Status, IndexStatus.Progress);

            // Only Contact and Document replace the filter. Any other value, IntegrityCheckESModel
            // included, falls back to the Product filter.
            if (name == IndexDocumentType.ContactEsModel)
            {
                checkPendingOrProgressCompany = Builders<AutoIndex>.Filter.Eq(ne => ne.Contact.Status, IndexStatus.Pending) | Builders<AutoIndex>.Filter.Eq(e => e.Contact.Status, IndexStatus.Progress);
            }
            else if (name == IndexDocumentType.DocumentEsModel)
            {
                checkPendingOrProgressCompany = Builders<AutoIndex>.Filter.Eq(e => e.Document.Status, IndexStatus.Pending) | Builders<AutoIndex>.Filter.Eq(e => e.Document.Status, IndexStatus.Progress);
            }

            // Every matching record is returned, with no ordering or limit applied.
            return queryCollection.Find(checkPendingOrProgressCompany).ToList();
        }

        public void CreateDocument(long _companyId)
        {
            try
            {
                // The sub-records must already exist after construction. If one is null, the
                // property writes below throw, and the catch rewraps that error.
                AutoIndex item = new AutoIndex(null);
                item.CompanyId = _companyId;
                item.Product.Success = false;
                item.Contact.Success = false;
                item.Document.Success = false;
                // Each sub-record gets its own DateTime.Now call, so the three timestamps can
                // differ slightly.
                item.Product.CreatedOn = DateTime.Now;
                item.Contact.CreatedOn = DateTime.Now;
                item.Document.CreatedOn = DateTime.Now;
                item.Product.Status = IndexStatus.Pending;
                item.Contact.Status = IndexStatus.Pending;
                item.Document.Status = IndexStatus.Pending;
                // An error from SaveDocument is wrapped twice, so both message prefixes appear
                // nested in the final message.
                this.SaveDocument(item);
            }
            catch (Exception ex)
            {
                throw new Exception("Create Document into Mongo Failed with error:" + ex.Message, ex);
            }
        }

        public void SaveDocument(AutoIndex _item)
        {
            try
            {
                // No check for an existing record with the same CompanyId is made before
                // inserting.
                _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString())
                    .InsertOne(_item);
            }
            catch (Exception ex)
            {
                throw new Exception("Insert into Mongo Failed with error : " + ex.Message, ex);
            }
        }

        public void UpdateDocument(long _companyId, AutoIndex _indexQueue)
        {
            try
            {
                // Every field of the stored record is overwritten by the passed object, including
                // the other sub-records.
                var result = _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString())
                                                         .ReplaceOne(fl => fl.CompanyId == _companyId, _indexQueue);

                // ReplaceOne matches at most one record. A zero match throws here, is caught by
                // the catch below and is wrapped again, so the message repeats the prefix.
                if (result.MatchedCount != 1)
                    throw new Exception("Insert into Mongo Failed with error");


            }
            catch (Exception ex)
            {
                throw new Exception("Insert into Mongo Failed with error:" + ex.Message, ex);
            }
        }


        public void UpdateDocument(long _companyId, Index _indexItem, string propertyName)
        {
            try
            {
                var collection = _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString());
                // propertyName is passed to the driver as a raw field path, such as "Product", so
                // it must match the stored element name exactly.
                var filter = Builders<AutoIndex>.Filter.Where(c => c.CompanyId == _companyId);
                var update = Builders<AutoIndex>.Update
                                                 .Set(propertyName, _indexItem);

                var result = collection.UpdateOne(filter, update);
                // MatchedCount counts a match even when the value was already equal, so an
                // unchanged write still returns normally.
                if (result.MatchedCount == 1)
                    return;

                throw new Exception("Update Mongo Failed with error");
            }
            catch (Exception ex)
            {
                throw new Exception("Update Mongo Failed with error:" + ex.Message, ex);
            }
        }

        public void UpdateDocument(long _companyId, Index _indexItem)
        {
            try
            {
                var collection = _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString());
                var filter = Builders<AutoIndex>.Filter.Where(c => c.CompanyId == _companyId);
                // Only Document's Status, Success and Message are set; its CreatedOn and the
                // Product and Contact sub-records are left untouched.
                var update = Builders<AutoIndex>.Update
                                                 .Set(s => s.Document.Status, _indexItem.Status)
                                                 .Set(s => s.Document.Success, _indexItem.Success)
                                                 .Set(s => s.Document.Message, _indexItem.Message);

                var result = collection.UpdateOne(filter, update);
                if (result.MatchedCount == 1)
                    return;

                throw new Exception("Update Mongo Failed with error");
            }
            catch (Exception ex)
            {
                throw new Exception("Update Mongo Failed with error:" + ex.Message, ex);
            }
        }

        public List<AutoIndex> Find()
        {
            // Returns every record with no filter applied.
            return _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString())
                .Find(_ => true).ToList();
        }

        public AutoIndex FindByCompanyId(long companyId)
        {
            var collection = _context.Database.GetCollection<AutoIndex>(QueueMongoDBCollection.IndexQueueAdvanceCollection.ToString());
            var filter = Builders<AutoIndex>.Filter.Eq(eq => eq.CompanyId, companyId);
            // Returns the first match, or null when the company has no record.
            return collection.Find(filter).FirstOrDefault();
        }

        public void Dispose()
        {
            // Disposes the injected context, so other users of the same context lose it too.
            this._context.Dispose();
        }

        public void CreateIndex(long companyId)
        {
            // Unlike CreateDocument, no statuses or dates are set here, so the record holds only
            // what the constructor sets. SaveDocument's wrapped exception propagates as it is.
            AutoIndex idx = new AutoIndex(true);
            idx.CompanyId = companyId;
            this.SaveDocument(idx);
        }
    }
}

/*
 * Tracks, per company, the indexing state of documents, products and contacts as a MongoDB record,
 * ignoring unknown stored fields on read. AutoIndex holds one Index per section, and DocumentIndex
 * is itself an Index that holds one more Index per document type. Passing true as init fills every
 * one of them with not-successful, Pending, current-time values, while null or false leaves their
 * defaults. The extension methods check whether every document type succeeded, pick one type's
 * Index, or give the dotted field path of that type under Document.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace Dallanix.Elasticsearch.Models.Mongo
{
    [BsonIgnoreExtraElements]
    public class AutoIndex
    {
        /// <summary>
        /// The sections are built even when init is null, so Document, Product and Contact are not
        /// null right after construction; init only decides whether their fields get Pending
        /// values.
        /// </summary>
        public AutoIndex(bool? init = null)
        {
            Document = new DocumentIndex(init);
            Product = new Index(init);
            Contact = new Index(init);
        }
        public ObjectId Id { get; set; }
        public long CompanyId { get; set; }
        public string Message {get;set;}
        public DocumentIndex Document { get; set; }
        public Index Product { get; set; }
        public Index Contact { get; set; }
    }

    [BsonIgnoreExtraElements]
    public class Index
    {
        public Index(bool? init = null)
        {
            // Only true sets values; with null or false, Status keeps the enum's zero value,
            // CreatedOn stays DateTime.MinValue and Message stays null.
            if(init.HasValue && init.Value)
            {
                Success = false;
                Status = IndexStatus.Pending;
                // Local time, not UTC.
                CreatedOn = DateTime.Now;
                Message = string.Empty;
            }
        }
        public bool Success { get; set; }
        public IndexStatus Status { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Retries { get; set; }
    }


    [BsonIgnoreExtraElements]
    public class DocumentIndex: Index
    {
        /// <summary>
        /// The base call passes no init, so this constructor sets the shared fields itself, leaving
        /// Message null rather than empty; all eight per-type entries get the same init, so with
        /// true they all start Pending.
        /// </summary>
        public DocumentIndex(bool? init = null):base()
        {
            if (init.HasValue && init.Value)
            {
                Success = false;
                Status = IndexStatus.Pending;
                CreatedOn = DateTime.Now;
            }
            Quotation = new Index(init);
            BillingNote = new Index(init);
            Invoice = new Index(init);
            Receipt = new Index(init);
            PurchaseOrder = new Index(init);
            Purchase = new Index(init);
            CreditNote = new Index(init);
            DebitNote = new Index(init);
        }
        public Index Quotation { get; set; }
        public Index BillingNote { get; set; }
        public Index Invoice { get; set; }
        public Index Receipt { get; set; }
        public Index PurchaseOrder { get; set; }
        public Index Purchase { get; set; }
        public Index CreditNote { get; set; }
        public Index DebitNote { get; set; }
    }

    public static class DocumentIndexExtension
    {
        /// <summary>
        /// True only when all eight per-type entries exist and report Success; one null or failed
        /// type makes the result false, and the DocumentIndex's own Success is not consulted.
        /// </summary>
        public static bool IsDocumentIndexingSuccess(this DocumentIndex docIndex)
        {
            return 
                    (docIndex.Quotation != null && docIndex.Quotation.Success) &&
                    (docIndex.BillingNote != null  && docIndex.BillingNote.Success) &&
                    (docIndex.Invoice != null && docIndex.Invoice.Success) &&
                    (docIndex.Receipt != null && docIndex.Receipt.Success) &&
                    (docIndex.PurchaseOrder != null && docIndex.PurchaseOrder.Success) &&
                    (docIndex.Purchase != null  && docIndex.Purchase.Success) &&
                    (docIndex.CreditNote != null && docIndex.CreditNote.Success) &&
                    (docIndex.DebitNote != null  && docIndex.DebitNote.Success);
        }

        /// <summary>
        /// Returns the Index for the given type, which is null if that entry was set to null; a
        /// type without a case throws a general Exception.
        /// </summary>
        public static Index GetDocumentIndex(this DocumentIndex docIndex, DocumentTypes documentType)
        {
            switch(documentType)
            {
                case DocumentTypes.Quotation:
                    return docIndex.Quotation;
                case DocumentTypes.BillingNote:
                    return docIndex.BillingNote;
                case DocumentTypes.Invoice:
                    return docIndex.Invoice;
                case DocumentTypes.Receipt:
                    return docIndex.Receipt;
                case DocumentTypes.Purchase:
                    return docIndex.Purchase;
                case DocumentTypes.PurchaseOrder:
                    return docIndex.PurchaseOrder;
                case DocumentTypes.CreditNote:
                    return docIndex.CreditNote;
                case DocumentTypes.DebitNote:
                    return docIndex.DebitNote;
                default: throw new Exception("Invalid document types");
            }
        }
        /// <summary>
        /// Gives the path of the same entry as stored under AutoIndex.Document, so
        /// DocumentTypes.Invoice yields "Document.Invoice"; docIndex itself is not read, and types
        /// without a case throw as in GetDocumentIndex.
        /// </summary>
        public static string GetDocumentPropertyName(this DocumentIndex docIndex, DocumentTypes documentType)
        {
            switch (documentType)
            {
                case DocumentTypes.Quotation:
                    return "Document.Quotation";
                case DocumentTypes.BillingNote:
                    return "Document.BillingNote";
                case DocumentTypes.Invoice:
                    return "Document.Invoice";
                case DocumentTypes.Receipt:
                    return "Document.Receipt";
                case DocumentTypes.Purchase:
                    return "Document.Purchase";
                case DocumentTypes.PurchaseOrder:
                    return "Document.PurchaseOrder";
                case DocumentTypes.CreditNote:
                    return "Document.CreditNote";
                case DocumentTypes.DebitNote:
                    return "Document.DebitNote";
                default: throw new Exception("Invalid document types");
            }
        }
    }
}

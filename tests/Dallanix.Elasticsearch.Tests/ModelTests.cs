/*
 * Unit tests of model helpers that need no servers: id parsing, reference equality, the Redis name
 * list, and the lookups and success check on DocumentIndex. AllSuccessful gives a DocumentIndex
 * with Success set on every kind, which single tests then break one kind at a time.
 */
using Dallanix.Elasticsearch.Models;
using Dallanix.Elasticsearch.Models.Mongo;
using System;
using System.Collections.Generic;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class ModelTests
    {
        private static DocumentIndex AllSuccessful()
        {
            var document = new DocumentIndex(true);
            // Walks every DocumentTypes value through GetDocumentIndex, which throws for values
            // outside the enum, so the baseline covers each kind the enum lists.
            foreach (DocumentTypes type in Enum.GetValues(typeof(DocumentTypes)))
            {
                document.GetDocumentIndex(type).Success = true;
            }
            return document;
        }

        [Fact]
        public void GetId_parses_the_id_or_gives_zero()
        {
            // 3000000000 is above the int maximum of 2147483647, so GetId must parse into a long.
            // Text that is not a number and a null Id both give 0.
            Assert.Equal(3000000000, new ESModel { Id = "3000000000" }.GetId());
            Assert.Equal(0, new ESModel { Id = "abc" }.GetId());
            Assert.Equal(0, new ESModel().GetId());
        }

        [Fact]
        public void DocumentReferenceComparer_compares_ids_ignoring_case()
        {
            var comparer = new DocumentReferenceComparer();
            var invoice = new DocumentReferenceESModel { Id = "ref-1", DocumentId = 1, DocumentType = DocumentTypes.Invoice, DocumentSerial = "IV1" };
            var receipt = new DocumentReferenceESModel { Id = "REF-1", DocumentId = 2, DocumentType = DocumentTypes.Receipt, DocumentSerial = "RE2" };
            var other = new DocumentReferenceESModel { Id = "ref-2", DocumentId = 1, DocumentType = DocumentTypes.Invoice, DocumentSerial = "IV1" };

            // Only Id decides equality, compared without case. ref-1 and REF-1 match despite a
            // different DocumentId, type and serial, while ref-2 differs even though its other
            // fields equal the invoice's. Equal items must share a hash code for hashed
            // collections to treat them as one.
            Assert.True(comparer.Equals(invoice, receipt));
            Assert.False(comparer.Equals(invoice, other));
            Assert.Equal(comparer.GetHashCode(invoice), comparer.GetHashCode(receipt));
        }

        [Fact]
        public void ToRedisNameIndex_drops_blank_names_and_trims_and_lowercases()
        {
            var models = new List<HashtagESModel>
            {
                new HashtagESModel { Name = null },
                new HashtagESModel { Name = "" },
                new HashtagESModel { Name = "   " },
                new HashtagESModel { Name = "  Sale " },
                new HashtagESModel { Name = "New" }
            };

            var entries = models.ToRedisNameIndex();

            // Null, empty and blank names are dropped, "  Sale " becomes "sale", and the kept
            // names stay in input order, each with score 0.
            Assert.Equal("sale,new", ServersFixture.Join(entries, e => (string)e.Element));
            Assert.All(entries, e => Assert.Equal(0, e.Score));
        }

        [Fact]
        public void IsDocumentIndexingSuccess_needs_all_eight_kinds_successful()
        {
            var failed = AllSuccessful();
            failed.CreditNote.Success = false;
            var missing = AllSuccessful();
            missing.DebitNote = null;

            Assert.True(AllSuccessful().IsDocumentIndexingSuccess());
            Assert.False(failed.IsDocumentIndexingSuccess());
            Assert.False(missing.IsDocumentIndexingSuccess());
        }

        [Fact]
        public void GetDocumentIndex_and_GetDocumentPropertyName_follow_the_type()
        {
            var document = new DocumentIndex(true);

            // Assert.Same shows the lookup returns the stored object itself, so writes through it
            // change the document, as AllSuccessful relies on.
            Assert.Same(document.Invoice, document.GetDocumentIndex(DocumentTypes.Invoice));
            Assert.Same(document.PurchaseOrder, document.GetDocumentIndex(DocumentTypes.PurchaseOrder));
            Assert.Equal("Document.Invoice", document.GetDocumentPropertyName(DocumentTypes.Invoice));
            Assert.Equal("Document.PurchaseOrder", document.GetDocumentPropertyName(DocumentTypes.PurchaseOrder));
            Assert.Throws<Exception>(() => document.GetDocumentIndex((DocumentTypes)99));
            Assert.Throws<Exception>(() => document.GetDocumentPropertyName((DocumentTypes)99));
        }

        [Fact]
        public void GetIndexPath_is_the_bare_company_id()
        {
            // The path is the company id as a plain decimal string, the same text IndexingTests
            // expects as the company's alias name.
            Assert.Equal("42", ContactESModel.GetIndexPath(42));
            Assert.Equal("42", ProductESModel.GetIndexPath(42));
            Assert.Equal("42", HashtagESModel.GetIndexPath(42));
        }
    }
}

/*
 * Runs DocumentESHandler against the shared in-memory servers, with a new company id and document
 * index for each test instance. Documents are keyed by the numeric DocumentTypes value and the
 * document id joined by an underscore. The same id can therefore exist under two types, as Invoice
 * 1 and Quotation 1 do among the five seeded documents. The tests cover adding and updating,
 * type-scoped deletes, searching, linking references between documents, counting and readiness.
 */
using Dallanix.Elasticsearch.Models;
using Dallanix.Elasticsearch.Services;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class DocumentTests : IClassFixture<ServersFixture>
    {
        private readonly long _companyId = ServersFixture.NewCompanyId();
        private readonly IntegrityCheckESHandler _integrity;
        private readonly DocumentESHandler _documents;

        public DocumentTests(ServersFixture servers)
        {
            Assert.True(new DocumentIndexingService(_companyId, servers.Elasticsearch.Client, servers.Queue()).CreateIndex());
            _integrity = new IntegrityCheckESHandler(servers.Elasticsearch, _companyId);
            _documents = new DocumentESHandler(servers.Elasticsearch, _companyId, _integrity);
            Assert.True(_documents.Add(new List<DocumentESModel>
            {
                Document(DocumentTypes.Invoice, 1, "IV0001"),
                Document(DocumentTypes.Invoice, 2, "IV0002"),
                Document(DocumentTypes.Invoice, 3, "IV0003"),
                Document(DocumentTypes.Quotation, 1, "QT0001"),
                Document(DocumentTypes.BillingNote, 5, "BN0005")
            }));
        }

        private DocumentESModel Document(DocumentTypes type, long id, string serial)
        {
            // The Id is the type's numeric value, an underscore, then the document id. ContactName
            // repeats the serial so contactName searches have text to match.
            return new DocumentESModel { Id = (int)type + "_" + id, CompanyId = _companyId, DocumentId = id, DocumentType = type, DocumentSerial = serial, ContactName = "Acme " + serial };
        }

        private static string Serials(IEnumerable<DocumentESModel> documents) => ServersFixture.Join(documents, d => d.DocumentSerial);

        private string AllSerials() => Serials(_documents.GetList(new SimpleQuery()).OrderBy(d => d.DocumentSerial));

        [Fact]
        public void Add_update_and_find_by_id()
        {
            var receipt = Document(DocumentTypes.Receipt, 9, "RC0009");
            // The Id is overridden with the bare number, which is what Find with long ids looks
            // up; the missing 10 is skipped.
            receipt.Id = "9";
            Assert.True(_documents.Add(receipt));

            receipt.Remarks = "paid";
            Assert.True(_documents.Update(receipt));

            Assert.Equal("RC0009 paid", ServersFixture.Join(_documents.Find(new long[] { 9, 10 }), d => d.DocumentSerial + " " + d.Remarks));
        }

        [Fact]
        public async Task DeleteAsync_removes_only_that_types_documents()
        {
            Assert.True(await _documents.DeleteAsync(DocumentTypes.Quotation, 1));
            // Invoice 5 does not exist, yet the call still returns true, and the BillingNote with
            // id 5 is kept; only invoices 1 and 2 go.
            Assert.True(await _documents.DeleteAsync(DocumentTypes.Invoice, new long[] { 1, 2, 5 }));

            Assert.Equal("BN0005,IV0003", AllSerials());
        }

        [Fact]
        public async Task Delete_by_ids_and_IsTakeEs_without_a_type_are_refused()
        {
            // Without a document type, both the id-only delete and IsTakeEs throw a plain
            // Exception.
            await Assert.ThrowsAsync<Exception>(() => _documents.DeleteAsync(1));
            Assert.Throws<Exception>(() => _documents.IsTakeEs());
        }

        [Fact]
        public void Search_without_fields_finds_serials_containing_the_text_in_that_type()
        {
            // The text is matched only within serials of the given type, so 0001 finds IV0001 but
            // not QT0001. PageSize caps the three IV matches at two.
            Assert.Equal("IV0001", Serials(_documents.Search(new SimpleESDocumentQuery { QueryString = "0001", DocumentType = DocumentTypes.Invoice })));
            Assert.Equal(3, _documents.Search(new SimpleESDocumentQuery { QueryString = "IV", DocumentType = DocumentTypes.Invoice }).Count);
            Assert.Equal(2, _documents.Search(new SimpleESDocumentQuery { QueryString = "IV", DocumentType = DocumentTypes.Invoice, PageSize = 2 }).Count);
        }

        [Fact]
        public void Search_with_fields_runs_a_simple_query_string()
        {
            // With Fields set, terms match those fields without regard to case, and either term is
            // enough; a trailing star matches as a prefix.
            var query = new SimpleESDocumentQuery { QueryString = "iv0002 iv0003", Fields = new List<Field> { "documentSerial" }, DocumentType = DocumentTypes.Invoice };
            var prefix = new SimpleESDocumentQuery { QueryString = "acme*", Fields = new List<Field> { "contactName" }, DocumentType = DocumentTypes.Quotation };

            // Sorted here because the search's result order is not asserted.
            Assert.Equal("IV0002,IV0003", Serials(_documents.Search(query).OrderBy(d => d.DocumentSerial)));
            Assert.Equal("QT0001", Serials(_documents.Search(prefix)));
        }

        [Fact]
        public void FindByDocumentId_reads_type_and_id()
        {
            Assert.Equal("QT0001", _documents.FindByDocumentId(DocumentTypes.Quotation, 1).DocumentSerial);
            Assert.Null(_documents.FindByDocumentId(DocumentTypes.Receipt, 1));
        }

        [Fact]
        public void Link_then_unlink_updates_the_counterpart()
        {
            var invoice = _documents.FindByDocumentId(DocumentTypes.Invoice, 1);
            var link = new DocumentReferenceESModel { Id = "r1", CompanyId = _companyId, ReferenceId = 5, ReferenceDocumentType = DocumentTypes.BillingNote, DocumentId = 1, DocumentType = DocumentTypes.Invoice };

            // After linking and storing the invoice, the billing note lists the link in its
            // ReferencedToMe.
            Assert.True(_documents.LinkDocumentESReference(ref invoice, new List<DocumentReferenceESModel> { link }));
            _documents.Update(invoice);
            Assert.Equal("r1", _documents.FindByDocumentId(DocumentTypes.BillingNote, 5).ReferencedToMe.Single().Id);

            // Unlinking removes only links with a matching Id, compared without case: other leaves
            // r1, while R1 removes it from both documents.
            Assert.True(_documents.UnlinkDocumentESReference(ref invoice, new List<DocumentReferenceESModel> { new DocumentReferenceESModel { Id = "other" } }));
            Assert.Single(_documents.FindByDocumentId(DocumentTypes.BillingNote, 5).ReferencedToMe);

            Assert.True(_documents.UnlinkDocumentESReference(ref invoice, new List<DocumentReferenceESModel> { new DocumentReferenceESModel { Id = "R1" } }));
            Assert.Empty(invoice.ReferencedByMe);
            Assert.Empty(_documents.FindByDocumentId(DocumentTypes.BillingNote, 5).ReferencedToMe);
            // A document whose ReferencedToMe is null still unlinks with true.
            var unlinked = new DocumentESModel { ReferencedToMe = null };
            Assert.True(_documents.UnlinkDocumentESReference(ref unlinked, new List<DocumentReferenceESModel> { link }));
        }

        [Fact]
        public void Unlink_without_a_filter_removes_every_link()
        {
            var invoice = _documents.FindByDocumentId(DocumentTypes.Invoice, 2);
            _documents.LinkDocumentESReference(ref invoice, new List<DocumentReferenceESModel>
            {
                new DocumentReferenceESModel { Id = "a", ReferenceId = 5, ReferenceDocumentType = DocumentTypes.BillingNote, DocumentId = 2, DocumentType = DocumentTypes.Invoice }
            });

            // With no filter, every link goes from both the invoice and the billing note; a null
            // document returns false.
            Assert.True(_documents.UnlinkDocumentESReference(ref invoice));

            Assert.Empty(invoice.ReferencedByMe);
            Assert.Empty(_documents.FindByDocumentId(DocumentTypes.BillingNote, 5).ReferencedToMe);
            DocumentESModel none = null;
            Assert.False(_documents.UnlinkDocumentESReference(ref none));
        }

        [Fact]
        public void Count_counts_the_documents_of_a_type()
        {
            Assert.Equal(3, _documents.Count(DocumentTypes.Invoice));
            Assert.Equal(1, _documents.Count(DocumentTypes.Quotation));
            Assert.Equal(0, _documents.Count(DocumentTypes.Receipt));
        }

        [Fact]
        public async Task IsTakeEs_waits_for_SetAllDocumentsReadyAsync()
        {
            // IsTakeEs for a type stays false until the integrity handler marks all documents
            // ready.
            Assert.False(_documents.IsTakeEs(DocumentTypes.Invoice));

            await _integrity.SetAllDocumentsReadyAsync();

            Assert.True(_documents.IsTakeEs(DocumentTypes.Invoice));
        }
    }
}

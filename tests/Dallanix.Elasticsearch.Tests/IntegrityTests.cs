/*
 * Integration tests for IntegrityCheckESHandler, which keeps one record per company with the
 * company id as a string for its Id, plus ready flags and counts for each kind. Every test uses
 * two fresh companies. _integrity is the company under test. _other has its contact flag set by
 * the constructor, so asserts on _other show that a write stayed inside one company's record. A
 * handler built without a company id is expected to throw on reads and writes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class IntegrityTests : IClassFixture<ServersFixture>
    {
        private readonly ServersFixture _servers;
        private readonly long _companyId = ServersFixture.NewCompanyId();
        private readonly long _otherCompanyId = ServersFixture.NewCompanyId();
        private readonly IntegrityCheckESHandler _integrity;
        private readonly IntegrityCheckESHandler _other;

        public IntegrityTests(ServersFixture servers)
        {
            _servers = servers;
            _integrity = new IntegrityCheckESHandler(servers.Elasticsearch, _companyId);
            _other = new IntegrityCheckESHandler(servers.Elasticsearch, _otherCompanyId);
            // Setting the flag leaves _other with a stored record, so its FindOne further down
            // does not return null.
            _other.SetContactReady();
        }

        private IntegrityCheckESModel Record(long companyId) => new IntegrityCheckESModel { Id = companyId.ToString(), CompanyId = companyId };

        /// <summary>
        /// Returns nine flags in a fixed order, with the top-level Document flag first and
        /// debitNote last. The expected array in SetDocumentReady_sets_one_kind depends on this
        /// order.
        /// </summary>
        private static bool[] DocumentFlags(IntegrityCheckESModel record) => new[]
        {
            record.Document.ready, record.quotation.ready, record.billingNote.ready, record.invoice.ready, record.receipt.ready,
            record.purchaseOrder.ready, record.purchase.ready, record.creditNote.ready, record.debitNote.ready
        };

        [Fact]
        public async Task Add_and_update_then_find_by_company_and_id()
        {
            Assert.Null(_integrity.FindOne());

            var record = Record(_companyId);
            record.product.sqlCount = 3;
            Assert.True(await _integrity.AddAsync(record));
            Assert.Equal(3, _integrity.FindOne().product.sqlCount);

            record.product.eSCount = 2;
            // The same record object is written twice, so the final stored record carries both the
            // product eSCount of 2 and the contact eSCount of 4.
            Assert.True(await _integrity.UpdateAsync(record));
            record.contact.eSCount = 4;
            Assert.True(_integrity.Update(record));

            Assert.Equal(2, _integrity.Find(_companyId.ToString()).product.eSCount);
            Assert.Equal(4, _integrity.FindOneById(_companyId.ToString()).contact.eSCount);
            Assert.Null(_integrity.FindOneById("0"));
        }

        [Fact]
        public void Getters_read_the_companys_record()
        {
            Assert.Null(_integrity.GetContact());
            // With no record stored, the getters give null and the ready checks give false rather
            // than throwing.
            Assert.False(_integrity.IsContactReady() || _integrity.IsProductReady() || _integrity.IsDocumentReady(DocumentTypes.Invoice));

            var record = Record(_companyId);
            record.product.ready = true;
            // Only the top-level Document flag is set, yet the Receipt and Invoice lookups below
            // must report ready.
            record.Document.ready = true;
            record.contact.sqlCount = 7;
            _integrity.Add(record);

            Assert.Equal(7, _integrity.GetContact().sqlCount);
            Assert.True(_integrity.GetProduct().ready);
            Assert.True(_integrity.GetDocument(DocumentTypes.Receipt).ready);
            Assert.False(_integrity.IsContactReady());
            Assert.True(_integrity.IsProductReady());
            Assert.True(_integrity.IsDocumentReady(DocumentTypes.Invoice));
        }

        [Fact]
        public void UpdateReadyStatus_sets_the_flags_of_a_kind()
        {
            _integrity.Add(Record(_companyId));

            Assert.True(_integrity.UpdateReadyStatus(IndexDocumentType.ContactEsModel));
            // The document kind sets all nine flags, as checked below, while the integrity kind
            // itself is refused with false.
            Assert.True(_integrity.UpdateReadyStatus(IndexDocumentType.DocumentEsModel));
            Assert.True(_integrity.UpdateReadyStatus(IndexDocumentType.ProductEsModel, false));
            Assert.False(_integrity.UpdateReadyStatus(IndexDocumentType.IntegrityCheckESModel));

            var record = _integrity.FindOne();
            Assert.True(record.contact.ready);
            Assert.False(record.product.ready);
            Assert.All(DocumentFlags(record), Assert.True);
            Assert.False(_other.GetDocument(DocumentTypes.Invoice).ready);
        }

        [Fact]
        public void UpdateReadyStatus_fails_without_retrying_when_the_index_is_missing_or_the_server_is_down()
        {
            // This fixture is separate from the shared one. The first call runs while it is live,
            // and the second reuses the same handle after Dispose; both must return false rather
            // than throw.
            var emptyServers = new ServersFixture();
            using (emptyServers)
            {
                Assert.False(new IntegrityCheckESHandler(emptyServers.Elasticsearch, _companyId).UpdateReadyStatus(IndexDocumentType.ContactEsModel));
            }
            Assert.False(new IntegrityCheckESHandler(emptyServers.Elasticsearch, _companyId).UpdateReadyStatus(IndexDocumentType.ContactEsModel));
        }

        [Fact]
        public void SetContactReady_and_SetProductReady_create_then_change_the_record()
        {
            // With no record yet, SetContactReady creates one whose Id is the company id string.
            // The later calls change that same record, and each flag keeps its own value.
            _integrity.SetContactReady();
            Assert.Equal(_companyId.ToString(), _integrity.FindOne().Id);
            Assert.True(_integrity.IsContactReady());

            _integrity.SetProductReady();
            _integrity.SetContactReady(false);

            Assert.False(_integrity.IsContactReady());
            Assert.True(_integrity.IsProductReady());
            Assert.True(_other.IsContactReady());
            Assert.False(_other.IsProductReady());
        }

        [Fact]
        public async Task SetAllDocumentsReadyAsync_creates_then_changes_every_document_flag()
        {
            // Creates the record when none exists; the call with false then clears all nine flags.
            await _integrity.SetAllDocumentsReadyAsync();
            Assert.All(DocumentFlags(_integrity.FindOne()), Assert.True);

            await _integrity.SetAllDocumentsReadyAsync(false);
            Assert.All(DocumentFlags(_integrity.FindOne()), Assert.False);
            Assert.False(_other.IsDocumentReady(DocumentTypes.Invoice));
        }

        [Fact]
        public void SetDocumentReady_sets_one_kind()
        {
            _integrity.SetDocumentReady(DocumentTypes.Receipt);
            Assert.True(_integrity.FindOne().receipt.ready);

            _integrity.SetDocumentReady(DocumentTypes.DebitNote);
            // Receipt is reset after DebitNote was set, so only the last flag, debitNote, stays
            // true.
            _integrity.SetDocumentReady(DocumentTypes.Receipt, false);

            var record = _integrity.FindOne();
            Assert.Equal(new[] { false, false, false, false, false, false, false, false, true }, DocumentFlags(record));
            Assert.False(_other.FindOne().debitNote.ready);
        }

        [Fact]
        public void Company_zero_is_refused()
        {
            // The handler is built without a company id and the records use company 0.
            // Assert.Throws needs the exact type Exception, so a subclass thrown here would fail
            // the test.
            var integrity = new IntegrityCheckESHandler(_servers.Elasticsearch);

            Assert.Throws<Exception>(() => integrity.Add(Record(0)));
            Assert.Throws<Exception>(() => integrity.Update(Record(0)));
            Assert.Throws<Exception>(() => integrity.FindOne());
            Assert.Throws<Exception>(() => integrity.SetProductReady());
        }
    }
}

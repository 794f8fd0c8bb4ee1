/*
 * Integration tests for two Mongo-backed stores on the fixture's servers.
 * IndexQueueMongoDataHandler keeps one AutoIndex record per company with Product, Contact and
 * Document sections, and the Document section also holds one sub-section for each document kind.
 * The tests check how those records are seeded, found, listed as jobs and updated in whole or in
 * part. JobQueueHandler<ContactESModel> keeps QueueData jobs whose status moves from Pending to
 * Processing, then to Failed or Succeed, or back to Pending on retry. Find returns records from
 * every test, so assertions filter by this test's company ids.
 */
using Dallanix.Elasticsearch.Handlers.Mongo;
using Dallanix.Elasticsearch.Models.Mongo;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class MongoQueueTests : IClassFixture<ServersFixture>
    {
        private readonly ServersFixture _servers;
        private readonly long _companyId = ServersFixture.NewCompanyId();
        private readonly IndexQueueMongoDataHandler _queue;
        private readonly JobQueueHandler<ContactESModel> _jobs;

        public MongoQueueTests(ServersFixture servers)
        {
            _servers = servers;
            _queue = servers.Queue();
            _jobs = new JobQueueHandler<ContactESModel>(servers.Mongo());
        }

        /// <summary>
        /// Any type other than contact or document maps to the Product section.
        /// </summary>
        private static Index Section(AutoIndex record, IndexDocumentType type) =>
            type == IndexDocumentType.ContactEsModel ? record.Contact : type == IndexDocumentType.DocumentEsModel ? record.Document : (Index)record.Product;

        /// <summary>
        /// Single throws unless the company has exactly one job, so every test using it also checks
        /// that no second record was left.
        /// </summary>
        private QueueData<ContactESModel> StoredJob(long companyId) => _jobs.Find(q => q.CompanyId == companyId).Single();

        /// <summary>
        /// BSON dates keep only milliseconds and may come back in another DateTimeKind. Both sides
        /// are therefore converted to UTC and allowed to differ by up to 5 ms.
        /// </summary>
        private static void AssertClose(DateTime expected, DateTime actual) =>
            Assert.InRange((actual.ToUniversalTime() - expected.ToUniversalTime()).Duration().TotalMilliseconds, 0, 5);

        [Fact]
        public void CreateDocument_seeds_three_Pending_sections()
        {
            _queue.CreateDocument(_companyId);

            var record = _queue.FindByCompanyId(_companyId);
            Assert.Equal("Pending,Pending,Pending", ServersFixture.Join(new[] { record.Product, record.Contact, record.Document }, s => s.Status.ToString()));
            Assert.False(record.Product.Success || record.Contact.Success || record.Document.Success);
        }

        [Fact]
        public void SaveDocument_and_Find_read_every_record()
        {
            var other = ServersFixture.NewCompanyId();
            // The record is saved as built, with only Product given a status, and must read back
            // through both Find and FindByCompanyId.
            _queue.SaveDocument(new AutoIndex(null) { CompanyId = _companyId, Message = "saved", Product = new Index { Status = IndexStatus.Progress } });
            _queue.CreateDocument(other);

            var all = _queue.Find();

            Assert.Equal("saved", all.Single(r => r.CompanyId == _companyId).Message);
            Assert.Equal(IndexStatus.Progress, _queue.FindByCompanyId(_companyId).Product.Status);
            Assert.Contains(all, r => r.CompanyId == other);
            // A freshly drawn company id is expected to have no record, so FindByCompanyId gives
            // null instead of throwing.
            Assert.Null(_queue.FindByCompanyId(ServersFixture.NewCompanyId()));
        }

        [Fact]
        public void CreateIndex_seeds_Pending_everywhere_including_the_document_kinds()
        {
            // Unlike CreateDocument, CreateIndex must also seed the per-kind sub-sections under
            // Document as Pending, which is checked across every DocumentTypes value.
            _queue.CreateIndex(_companyId);

            var record = _queue.FindByCompanyId(_companyId);
            var kinds = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(t => record.Document.GetDocumentIndex(t));
            Assert.All(kinds.Concat(new[] { record.Product, record.Contact, record.Document }), s => Assert.Equal(IndexStatus.Pending, s.Status));
        }

        [Theory]
        [InlineData(IndexDocumentType.ProductEsModel)]
        [InlineData(IndexDocumentType.ContactEsModel)]
        [InlineData(IndexDocumentType.DocumentEsModel)]
        public void FindJobs_returns_sections_Pending_or_in_Progress(IndexDocumentType type)
        {
            // Four companies are saved, one per status, with this type's section set to that
            // status. The Pending and Progress companies have every other section at Success, and
            // the others have every other section at Pending. A query reading the wrong section
            // would therefore miss the first two and pick up the last two. The expected string
            // also fixes the order: the Pending company comes before the Progress company, which
            // is the order they were saved in.
            var companies = new Dictionary<long, IndexStatus>();
            foreach (var status in new[] { IndexStatus.Pending, IndexStatus.Progress, IndexStatus.Success, IndexStatus.Error })
            {
                // The other sections hold the opposite case.
                var others = status == IndexStatus.Pending || status == IndexStatus.Progress ? IndexStatus.Success : IndexStatus.Pending;
                var record = new AutoIndex(null) { CompanyId = ServersFixture.NewCompanyId(), Product = new Index { Status = others }, Contact = new Index { Status = others }, Document = new DocumentIndex { Status = others } };
                Section(record, type).Status = status;
                _queue.SaveDocument(record);
                companies.Add(record.CompanyId, status);
            }

            // The Product case calls FindJobs with no argument, so that overload must select by
            // the Product section.
            var jobs = type == IndexDocumentType.ProductEsModel ? _queue.FindJobs() : _queue.FindJobs(type);

            Assert.Equal("Pending,Progress", ServersFixture.Join(jobs.Where(j => companies.ContainsKey(j.CompanyId)), j => companies[j.CompanyId].ToString()));
        }

        [Fact]
        public void UpdateDocument_replaces_the_record()
        {
            _queue.CreateDocument(_companyId);
            var record = _queue.FindByCompanyId(_companyId);
            record.Contact.Status = IndexStatus.Success;
            record.Message = "replaced";

            // The whole stored record is replaced, so both the section change and the message must
            // read back.
            _queue.UpdateDocument(_companyId, record);

            var stored = _queue.FindByCompanyId(_companyId);
            Assert.Equal(IndexStatus.Success, stored.Contact.Status);
            Assert.Equal("replaced", stored.Message);
            // For a company with no record, UpdateDocument throws a plain Exception instead of
            // inserting one.
            Assert.Throws<Exception>(() => _queue.UpdateDocument(ServersFixture.NewCompanyId(), record));
        }

        [Fact]
        public void UpdateDocument_with_a_property_name_sets_that_sub_record()
        {
            // CreateIndex is used so that the Receipt sub-section exists as Pending and can show
            // it is left alone.
            _queue.CreateIndex(_companyId);
            var invoice = new Index { Status = IndexStatus.Success, Success = true, Message = "done" };

            // The third argument is a dotted path into the record, in the form
            // GetDocumentPropertyName returns, and only that sub-record is overwritten.
            _queue.UpdateDocument(_companyId, invoice, "Document.Invoice");

            var document = _queue.FindByCompanyId(_companyId).Document;
            Assert.Equal(IndexStatus.Success, document.Invoice.Status);
            Assert.True(document.Invoice.Success);
            Assert.Equal("done", document.Invoice.Message);
            Assert.Equal(IndexStatus.Pending, document.Receipt.Status);
            Assert.Throws<Exception>(() => _queue.UpdateDocument(ServersFixture.NewCompanyId(), invoice, "Document.Invoice"));
        }

        [Fact]
        public void UpdateDocument_with_an_index_sets_only_the_documents_status_success_and_message()
        {
            _queue.CreateIndex(_companyId);
            var createdOn = _queue.FindByCompanyId(_companyId).Document.CreatedOn;
            var index = new Index { Status = IndexStatus.Error, Success = true, Message = "failed", CreatedOn = new DateTime(2020, 1, 1) };

            // Without a property name, only Status, Success and Message are copied onto the
            // Document section. The CreatedOn in the argument is ignored, the stored one is kept,
            // and Product stays Pending.
            _queue.UpdateDocument(_companyId, index);

            var record = _queue.FindByCompanyId(_companyId);
            Assert.Equal(IndexStatus.Error, record.Document.Status);
            Assert.True(record.Document.Success);
            Assert.Equal("failed", record.Document.Message);
            Assert.Equal(createdOn, record.Document.CreatedOn);
            Assert.Equal(IndexStatus.Pending, record.Product.Status);
            Assert.Throws<Exception>(() => _queue.UpdateDocument(ServersFixture.NewCompanyId(), index));
        }

        [Fact]
        public void Dispose_disposes_the_context()
        {
            var context = _servers.Mongo();

            // Disposing the handler disposes the context it was given, which shows as a null
            // Database.
            new IndexQueueMongoDataHandler(context).Dispose();

            Assert.Null(context.Database);
        }

        [Fact]
        public void AddQueue_inserts_a_new_record_as_Pending()
        {
            // Status, CreatedOn and CompletedOn are set only to show that a first insert overrides
            // them. The stored job is Pending, has no CompletedOn and has a CreatedOn within a
            // minute of now, while Data is kept.
            var job = new QueueData<ContactESModel>(_companyId) { Status = QueueStatus.Failed, CreatedOn = new DateTime(2020, 1, 1), CompletedOn = DateTime.Now, Data = new ContactESModel { NameLocal = "Alpha" } };

            Assert.True(_jobs.AddQueue(job));

            var stored = StoredJob(_companyId);
            Assert.Equal(QueueStatus.Pending, stored.Status);
            Assert.Null(stored.CompletedOn);
            Assert.InRange(DateTime.UtcNow - stored.CreatedOn.ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal("Alpha", stored.Data.NameLocal);
        }

        [Fact]
        public void AddQueue_replaces_the_companys_Pending_record()
        {
            var createdOn = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            _jobs.AddQueue(new QueueData<ContactESModel>(_companyId) { Message = "first" });

            // When the company already has a Pending job, AddQueue replaces it. Unlike a first
            // insert, it keeps the given Status and CreatedOn.
            Assert.True(_jobs.AddQueue(new QueueData<ContactESModel>(_companyId) { Message = "second", Status = QueueStatus.Processing, CreatedOn = createdOn }));

            var stored = StoredJob(_companyId);
            Assert.Equal("second", stored.Message);
            Assert.Equal(QueueStatus.Processing, stored.Status);
            Assert.Equal(createdOn, stored.CreatedOn.ToUniversalTime());
        }

        [Fact]
        public void Find_returns_all_records_or_the_filtered_ones()
        {
            var other = ServersFixture.NewCompanyId();
            _jobs.AddQueue(new QueueData<ContactESModel>(_companyId));
            _jobs.AddQueue(new QueueData<ContactESModel>(other));

            // Other tests' jobs share the collection, so the count is limited to these two
            // companies.
            Assert.Equal(2, _jobs.Find().Count(q => q.CompanyId == _companyId || q.CompanyId == other));
            Assert.Equal(_companyId, _jobs.Find(q => q.CompanyId == _companyId).Single().CompanyId);
        }

        [Fact]
        public void UpdateQueue_returns_false_for_an_unknown_company()
        {
            // No job exists for this company, so the update has nothing to match.
            Assert.False(_jobs.UpdateQueue(new QueueData<ContactESModel>(_companyId)));
        }

        [Fact]
        public void Execute_failed_and_succeed_store_their_status()
        {
            _jobs.AddQueue(new QueueData<ContactESModel>(_companyId));
            // The job read back from the store is passed to each call below, and each status
            // change is checked by reading the store again.
            var job = StoredJob(_companyId);

            _jobs.SetExecuteQueue(job);
            Assert.Equal(QueueStatus.Processing, StoredJob(_companyId).Status);

            _jobs.SetQueueFailed(job);
            Assert.Equal(QueueStatus.Failed, StoredJob(_companyId).Status);

            _jobs.SetQueueSucceed(job);
            var stored = StoredJob(_companyId);
            Assert.Equal(QueueStatus.Succeed, stored.Status);
            // CompletedOn is read from the job object passed in, so SetQueueSucceed must set it on
            // that object as well as in the store.
            AssertClose(job.CompletedOn.Value, stored.CompletedOn.Value);

            // A job added after that one finished is a record of its own.
            _jobs.AddQueue(new QueueData<ContactESModel>(_companyId) { Message = "next" });
            // The Pending filter picks only the new job, since the earlier one is now Succeed; the
            // expected list names the finished job first.
            _jobs.SetExecuteQueue(_jobs.Find(q => q.CompanyId == _companyId && q.Status == QueueStatus.Pending).Single());
            Assert.Equal("Succeed,Processing", ServersFixture.Join(_jobs.Find(q => q.CompanyId == _companyId), q => q.Status.ToString()));
        }

        [Fact]
        public void SetRetryQueue_puts_the_job_back_an_hour_later()
        {
            var job = new QueueData<ContactESModel>(_companyId);
            _jobs.AddQueue(job);
            _jobs.SetExecuteQueue(job);
            var createdOn = job.CreatedOn;

            // A retry puts the job back to Pending with the message and moves CreatedOn one hour
            // past the job's own. A job created at 10:00:00.000 must read back at 11:00:00.000,
            // give or take 5 ms.
            _jobs.SetRetryQueue(job, "try again");

            var stored = StoredJob(_companyId);
            Assert.Equal(QueueStatus.Pending, stored.Status);
            Assert.Equal("try again", stored.Message);
            AssertClose(createdOn.AddHours(1), stored.CreatedOn);
        }
    }
}

/*
 * Integration tests that drive the contact, product and document indexing services against search
 * and queue servers shared through the class fixture. They check the search index, each company's
 * alias and the queue record that each service writes. For wraps one service kind in a Service
 * record of delegates, so a single Theory body runs for all three kinds. Section picks that kind's
 * part of the queue record, and Found counts stored documents through that kind's search handler.
 * xUnit builds a new class instance for every test, so each test draws its own company id while
 * the servers stay shared.
 */
using Dallanix.Elasticsearch.Models;
using Dallanix.Elasticsearch.Models.Mongo;
using Dallanix.Elasticsearch.Services;
using System;
using System.Linq;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class IndexingTests : IClassFixture<ServersFixture>
    {
        private readonly ServersFixture _servers;
        private readonly long _companyId = ServersFixture.NewCompanyId();

        public IndexingTests(ServersFixture servers)
        {
            _servers = servers;
        }

        // The three indexing services differ only by model type and queue section.
        private class Service
        {
            public Func<bool> CreateIndex;
            public Action<long[]> BulkIndex;
            public Action MarkIndexAsDone;
            public Action MarkIndexAsError;
            public Func<AutoIndex, Index> Section;
            public Func<long[], int> Found;
        }

        /// <summary>
        /// Builds new service and search-handler objects on every call, bound to the given company.
        /// Any kind other than Contact or Product falls to the document service, which is how the
        /// Theory value Document is served. BulkIndex turns each id into a bare model carrying only
        /// Id as a string and CompanyId, so ids {1, 2, 3} become models with Id "1", "2" and "3".
        /// Found then counts how many of those ids the search handler returns.
        /// </summary>
        private Service For(string kind, long companyId)
        {
            var es = _servers.Elasticsearch;
            var queue = _servers.Queue();
            // The integrity handler is built for the same company and handed to each search
            // handler's constructor.
            var integrity = new IntegrityCheckESHandler(es, companyId);
            switch (kind)
            {
                case "Contact":
                    var contacts = new ContactIndexingService(companyId, es.Client, queue);
                    return new Service
                    {
                        CreateIndex = contacts.CreateIndex,
                        BulkIndex = ids => contacts.BulkIndex(ids.Select(id => new ContactESModel { Id = id.ToString(), CompanyId = companyId }).ToList()),
                        MarkIndexAsDone = contacts.MarkIndexAsDone,
                        MarkIndexAsError = contacts.MarkIndexAsError,
                        Section = q => q.Contact,
                        Found = ids => new ContactESHandler(es, companyId, integrity).Find(ids).Count
                    };
                case "Product":
                    var products = new ProductIndexingService(companyId, es.Client, queue);
                    return new Service
                    {
                        CreateIndex = products.CreateIndex,
                        BulkIndex = ids => products.BulkIndex(ids.Select(id => new ProductESModel { Id = id.ToString(), CompanyId = companyId }).ToList()),
                        MarkIndexAsDone = products.MarkIndexAsDone,
                        MarkIndexAsError = products.MarkIndexAsError,
                        Section = q => q.Product,
                        Found = ids => new ProductESHandler(es, companyId, integrity).Find(ids).Count
                    };
                default:
                    var documents = new DocumentIndexingService(companyId, es.Client, queue);
                    return new Service
                    {
                        CreateIndex = documents.CreateIndex,
                        BulkIndex = ids => documents.BulkIndex(ids.Select(id => new DocumentESModel { Id = id.ToString(), CompanyId = companyId }).ToList()),
                        MarkIndexAsDone = documents.MarkIndexAsDone,
                        MarkIndexAsError = documents.MarkIndexAsError,
                        Section = q => q.Document,
                        Found = ids => new DocumentESHandler(es, companyId, integrity).Find(ids).Count
                    };
            }
        }

        /// <summary>
        /// Returns a nullable value so a caller can tell a missing queue record (null) from a
        /// record in any status; the BulkIndex test without a record waits on this.
        /// </summary>
        private IndexStatus? Status(Service service, long companyId)
        {
            var record = _servers.Queue().FindByCompanyId(companyId);
            return record == null ? (IndexStatus?)null : service.Section(record).Status;
        }

        /// <summary>
        /// The handler is created before the index exists and queried twice, so
        /// IsElasticIndexComplete must read the state at call time: false for a fresh company, and
        /// true once CreateIndex has returned true.
        /// </summary>
        [Fact]
        public void IsElasticIndexComplete_follows_CreateIndex()
        {
            var handler = new ElasticServiceHandler(_servers.Elasticsearch, _servers.Queue());
            Assert.False(handler.IsElasticIndexComplete(_companyId, IndexDocumentType.ContactEsModel));

            Assert.True(For("Contact", _companyId).CreateIndex());

            Assert.True(handler.IsElasticIndexComplete(_companyId, IndexDocumentType.ContactEsModel));
        }

        [Theory]
        [InlineData("Contact")]
        [InlineData("Product")]
        [InlineData("Document")]
        public void CreateIndex_makes_the_shared_index_and_each_companys_alias(string kind)
        {
            var otherCompany = ServersFixture.NewCompanyId();
            var client = _servers.Elasticsearch.Client;

            // The first company's CreateIndex runs twice and must return true both times, so a
            // repeat call on an existing index and alias is accepted. All companies share the
            // index named companies, and each gets an alias named with its id as a decimal string.
            Assert.True(For(kind, _companyId).CreateIndex());
            Assert.True(For(kind, otherCompany).CreateIndex());
            Assert.True(For(kind, _companyId).CreateIndex());

            Assert.True(client.IndexExists("companies").Exists);
            Assert.True(client.AliasExists(s => s.Index("companies").Name(_companyId.ToString())).Exists);
            Assert.True(client.AliasExists(s => s.Index("companies").Name(otherCompany.ToString())).Exists);
        }

        [Theory]
        [InlineData("Contact")]
        [InlineData("Product")]
        [InlineData("Document")]
        public void BulkIndex_marks_an_existing_record_Success(string kind)
        {
            var service = For(kind, _companyId);
            service.CreateIndex();
            // The record is seeded first, so BulkIndex has to update an existing record. The
            // status is asserted again after the wait, so the outcome is checked whatever WaitFor
            // does when its condition never holds.
            _servers.Queue().CreateDocument(_companyId);

            service.BulkIndex(new long[] { 1, 2, 3 });

            ServersFixture.WaitFor(() => Status(service, _companyId) == IndexStatus.Success);
            Assert.Equal(IndexStatus.Success, Status(service, _companyId));
            Assert.Equal(3, service.Found(new long[] { 1, 2, 3 }));
        }

        [Theory]
        [InlineData("Contact")]
        [InlineData("Product")]
        [InlineData("Document")]
        public void BulkIndex_without_a_record_saves_one_as_Success(string kind)
        {
            var service = For(kind, _companyId);
            service.CreateIndex();

            // No record is seeded here, so BulkIndex itself must leave one. The wait is only for
            // the record to exist; the next line then requires its status to be Success rather
            // than any other status.
            service.BulkIndex(new long[] { 1, 2 });

            ServersFixture.WaitFor(() => Status(service, _companyId) != null);
            Assert.Equal(IndexStatus.Success, Status(service, _companyId));
            Assert.Equal(2, service.Found(new long[] { 1, 2 }));
        }

        [Theory]
        [InlineData("Contact")]
        [InlineData("Product")]
        [InlineData("Document")]
        public void MarkIndexAsDone_sets_the_section_to_Success(string kind)
        {
            var service = For(kind, _companyId);
            // No CreateIndex runs here, so MarkIndexAsDone needs only the queue record, and its
            // write is checked at once without waiting.
            _servers.Queue().CreateDocument(_companyId);

            service.MarkIndexAsDone();

            Assert.Equal(IndexStatus.Success, Status(service, _companyId));
        }

        [Theory]
        [InlineData("Contact")]
        [InlineData("Product")]
        [InlineData("Document")]
        public void MarkIndexAsError_after_CreateIndex_records_the_exception(string kind)
        {
            // The test saves no record for newCompany, yet after MarkIndexAsError its section must
            // read Error with a message, so the error path leaves a record behind.
            var newCompany = ServersFixture.NewCompanyId();
            var service = For(kind, _companyId);
            var newService = For(kind, newCompany);
            var queue = _servers.Queue();
            var record = new AutoIndex(true) { CompanyId = _companyId };
            // This kind's section starts in Progress, so the assertions below see Error replace
            // it.
            service.Section(record).Status = IndexStatus.Progress;
            queue.SaveDocument(record);
            service.CreateIndex();
            newService.CreateIndex();

            service.MarkIndexAsError();
            newService.MarkIndexAsError();

            Assert.Equal(IndexStatus.Error, Status(service, _companyId));
            Assert.Contains("404", service.Section(queue.FindByCompanyId(_companyId)).Message);
            Assert.Equal(IndexStatus.Error, Status(newService, newCompany));
            Assert.Contains("404", newService.Section(queue.FindByCompanyId(newCompany)).Message);

            // Before any CreateIndex, and after an alias check that found the alias, no exception is at hand.
            var unindexed = ServersFixture.NewCompanyId();
            For(kind, unindexed).MarkIndexAsError();
            // The first company's service is used here only to pick this kind's section, which
            // does not depend on the company; the record read is the unindexed company's.
            Assert.Equal(IndexStatus.Error, Status(service, unindexed));
            // This CreateIndex finds the alias already present, and MarkIndexAsError must still
            // set Error; the message is not checked on this path.
            service.CreateIndex();
            service.MarkIndexAsError();
            Assert.Equal(IndexStatus.Error, Status(service, _companyId));
        }

        [Fact]
        public void CreateIndex_puts_its_mapping_on_an_index_that_another_service_made()
        {
            // A separate ServersFixture instance, disposed when the block ends, is used so that
            // the contact service's CreateIndex runs before the product service's on the same
            // servers.
            using (var servers = new ServersFixture())
            {
                Assert.True(new ContactIndexingService(_companyId, servers.Elasticsearch.Client, servers.Queue()).CreateIndex());
                Assert.True(new ProductIndexingService(_companyId, servers.Elasticsearch.Client, servers.Queue()).CreateIndex());
                var products = new ProductESHandler(servers.Elasticsearch, _companyId, new IntegrityCheckESHandler(servers.Elasticsearch, _companyId));
                // The product carries account 7 on its sell side, so the UpdateChart call below
                // has a nested account to change.
                products.Add(new ProductESModel { Id = "1", CompanyId = _companyId, Name = "Apple juice", SellChartOfAccount = new ChartOfAccountESModel { Id = 7, Code = "4000" } });

                // Both need the product mapping: the nested accounts and the keyword subfield of name.
                Assert.True(products.UpdateChart(new ChartOfAccountESModel { Id = 7, Code = "4001" }));
                Assert.Equal("Apple juice", products.SearchProduct("ap").Single().Name);
            }
        }
    }
}

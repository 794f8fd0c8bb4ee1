/*
 * Runs ContactESHandler against the in-memory servers shared through ServersFixture, giving each
 * test instance its own NewCompanyId value. The constructor creates the contact index, builds an
 * integrity handler and a contact handler for that company, and seeds four contacts. Their person,
 * phone and email values are spread so that each sorted column gives a different order. The tests
 * then pin down finding, updating, deleting, sorting, paging, filtering, matching and readiness
 * through the handler's public methods.
 */
using Dallanix.Elasticsearch.Models;
using Dallanix.Elasticsearch.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class ContactTests : IClassFixture<ServersFixture>
    {
        private readonly ServersFixture _servers;
        private readonly long _companyId = ServersFixture.NewCompanyId();
        private readonly IntegrityCheckESHandler _integrity;
        private readonly ContactESHandler _contacts;

        public ContactTests(ServersFixture servers)
        {
            _servers = servers;
            // Index creation and the seed Add are both asserted, so a failed setup stops the test
            // before it runs.
            Assert.True(new ContactIndexingService(_companyId, servers.Elasticsearch.Client, servers.Queue()).CreateIndex());
            _integrity = new IntegrityCheckESHandler(servers.Elasticsearch, _companyId);
            _contacts = new ContactESHandler(servers.Elasticsearch, _companyId, _integrity);
            // For Alpha, Beta, Gamma and Delta the phones are 3, 1, 4 and 2, so ascending phone
            // gives Beta, Delta, Alpha, Gamma. The emails run d to a, so ascending email gives
            // Delta, Gamma, Beta, Alpha.
            Assert.True(_contacts.Add(new List<ContactESModel>
            {
                Contact(1, "Alpha Co", "C001", ContactTypes.SUPPLIER, "Carl", "3", "d@alpha.test"),
                Contact(2, "Beta Ltd", "C002", ContactTypes.PERSON, "Amy", "1", "c@beta.test"),
                Contact(3, "Gamma Trading", "C003", ContactTypes.BOTH, "Bob", "4", "b@gamma.test"),
                Contact(4, "Delta Ship", "C004", ContactTypes.SHIP_FROM, "Dan", "2", "a@delta.test")
            }));
        }

        private ContactESModel Contact(long id, string name, string code, ContactTypes type, string person = null, string phone = null, string email = null)
        {
            return new ContactESModel { Id = id.ToString(), CompanyId = _companyId, NameLocal = name, ContactCode = code, ContactType = type, ContactPerson = person, Phone1 = phone, Email = email };
        }

        private static string Names(IEnumerable<ContactESModel> contacts) => ServersFixture.Join(contacts, c => c.NameLocal);

        /// <summary>
        /// The nested collection initializer adds one SortOptions to the list SimpleQuery already
        /// holds rather than assigning a new list.
        /// </summary>
        private static SimpleQuery SortBy(string column, OrderBy order) => new SimpleQuery { SortBy = { new SortOptions { name = column, sortOrder = order } } };

        [Fact]
        public void Find_by_ids_skips_missing_ids()
        {
            // Found contacts come back in the order of the ids asked for, and the missing 99 is
            // dropped. The single-id Find returns null instead.
            Assert.Equal("Alpha Co,Gamma Trading", Names(_contacts.Find(new long[] { 1, 99, 3 })));
            Assert.Null(_contacts.Find(99));
        }

        [Fact]
        public void Update_merges_into_the_stored_contact()
        {
            // A product with the same id 1 is stored so the test can show that the contact media
            // update leaves it alone. Read straight from the companies index under the
            // productesmodel type, its Media is still null.
            new ProductESHandler(_servers.Elasticsearch, _companyId, _integrity).Add(new ProductESModel { Id = "1", CompanyId = _companyId, Name = "Same id" });
            Assert.True(_contacts.UpdateMedia(1, new List<MediaESModel> { new MediaESModel { Id = 5, Url = "http://media.test/5" } }));
            Assert.Null(_servers.Elasticsearch.Client.Get<ContactESModel>(new Nest.GetRequest("companies", "productesmodel", "1")).Source.Media);

            // The model passed here has no media, yet the stored media survives, so Update merges
            // into the existing document. An unknown id gives false.
            Assert.True(_contacts.Update(Contact(1, "Alpha Company", "C001", ContactTypes.SUPPLIER)));

            var contact = _contacts.Find(1);
            Assert.Equal("Alpha Company", contact.NameLocal);
            Assert.Equal("http://media.test/5", contact.Media.Single().Url);
            Assert.False(_contacts.Update(Contact(99, "Ghost", "C099", ContactTypes.PERSON)));
        }

        [Fact]
        public void Add_creates_the_alias_of_a_company_that_has_none()
        {
            // This company never gets ContactIndexingService.CreateIndex, so Add must set up what
            // GetList needs to find the contact.
            var company = ServersFixture.NewCompanyId();
            var contacts = new ContactESHandler(_servers.Elasticsearch, company, _integrity);

            Assert.True(contacts.Add(new ContactESModel { Id = "1", CompanyId = company, NameLocal = "New Co" }));
            Assert.Equal("New Co", Names(contacts.GetList(new SimpleQuery())));
        }

        [Fact]
        public void Add_is_false_when_the_index_refuses_a_document()
        {
            var documents = new DocumentESHandler(_servers.Elasticsearch, _companyId, _integrity);

            // With no document mapping on the index, a first value that reads as a date maps the field as a date.
            Assert.True(documents.Add(new DocumentESModel { Id = "3_1", CompanyId = _companyId, PaymentRemarks = "2024-01-31" }));
            // The refused write comes back as false rather than as an exception.
            Assert.False(documents.Add(new DocumentESModel { Id = "3_2", CompanyId = _companyId, PaymentRemarks = "paid in cash" }));
        }

        [Fact]
        public async Task Delete_removes_by_ids_and_by_items()
        {
            Assert.True(await _contacts.DeleteAsync(new long[] { 1, 2 }));
            // Only each item's Id matters for deletion; name and code are null here.
            Assert.True(await _contacts.DeleteAsync(new List<ContactESModel> { Contact(3, null, null, ContactTypes.BOTH) }));

            Assert.Equal("Delta Ship", Names(_contacts.GetList(new SimpleQuery())));
            // Id 98 does not exist, so the call reports false, yet contact 4 is still removed, as
            // the empty list that follows shows.
            Assert.False(await _contacts.DeleteAsync(new List<ContactESModel> { Contact(98, null, null, ContactTypes.BOTH), Contact(4, null, null, ContactTypes.BOTH) }));
            Assert.Empty(_contacts.GetList(new SimpleQuery()));
        }

        [Fact]
        public async Task DeleteIndexAsync_removes_only_this_companys_contacts()
        {
            var otherCompany = ServersFixture.NewCompanyId();
            new ContactIndexingService(otherCompany, _servers.Elasticsearch.Client, _servers.Queue()).CreateIndex();
            var otherContacts = new ContactESHandler(_servers.Elasticsearch, otherCompany, null);
            otherContacts.Add(new ContactESModel { Id = "1", CompanyId = otherCompany, NameLocal = "Other" });
            var products = new ProductESHandler(_servers.Elasticsearch, _companyId, _integrity);
            products.Add(new ProductESModel { Id = "1", CompanyId = _companyId, Name = "Kept" });

            // Deleting this company's contact index leaves the other company's contact and this
            // company's product in place.
            Assert.True(await _contacts.DeleteIndexAsync());

            Assert.Equal(0, _contacts.Count());
            Assert.Equal(1, otherContacts.Count());
            Assert.Equal("Kept", products.Find(1).Name);
            // A company whose index was never created gives false rather than throwing.
            Assert.False(await new ContactESHandler(_servers.Elasticsearch, ServersFixture.NewCompanyId(), null).DeleteIndexAsync());
        }

        /// <summary>
        /// Each order follows from the seed values: for ContactPerson, Amy, Bob, Carl, Dan gives
        /// Beta, Gamma, Alpha, Delta. Column names are accepted with a capital or lowercase first
        /// letter. Because every key is distinct, descending is exactly the reverse.
        /// </summary>
        [Theory]
        [InlineData("contactType", "Beta Ltd,Gamma Trading,Alpha Co,Delta Ship")]
        [InlineData("nameLocal", "Alpha Co,Beta Ltd,Delta Ship,Gamma Trading")]
        [InlineData("ContactPerson", "Beta Ltd,Gamma Trading,Alpha Co,Delta Ship")]
        [InlineData("phone1", "Beta Ltd,Delta Ship,Alpha Co,Gamma Trading")]
        [InlineData("email", "Delta Ship,Gamma Trading,Beta Ltd,Alpha Co")]
        public void GetList_sorts_each_column_both_ways(string column, string ascending)
        {
            Assert.Equal(ascending, Names(_contacts.GetList(SortBy(column, OrderBy.ASCENDING))));
            Assert.Equal(string.Join(",", ascending.Split(',').Reverse()), Names(_contacts.GetList(SortBy(column, OrderBy.DESC))));
        }

        [Fact]
        public void GetList_sorts_by_name_by_default_and_pages()
        {
            // Sorting on fax, which the seed leaves empty, still yields name ascending despite
            // DESC.
            Assert.Equal("Alpha Co,Beta Ltd,Delta Ship,Gamma Trading", Names(_contacts.GetList(SortBy("fax", OrderBy.DESC))));
            // CurrentPage counts from 1: page 2 of size 2 skips Alpha Co and Beta Ltd.
            Assert.Equal("Delta Ship,Gamma Trading", Names(_contacts.GetList(new SimpleQuery { CurrentPage = 2, PageSize = 2 })));
        }

        [Fact]
        public void GetList_filters_contact_types_with_Or_and_And()
        {
            // Or filters union their matches: PERSON gives Beta Ltd, BOTH gives Gamma Trading, and
            // the unknown value adds nothing.
            var or = new SimpleQuery { Filter =
            {
                new FilterOptions { ColumnName = "contactType", ColumnValue = "PERSON", ColumnPredicateOperator = PredicateOperator.Or },
                new FilterOptions { ColumnName = "contactType", ColumnValue = "BOTH", ColumnPredicateOperator = PredicateOperator.Or },
                new FilterOptions { ColumnName = "contactType", ColumnValue = "no such type", ColumnPredicateOperator = PredicateOperator.Or }
            } };
            var and = new SimpleQuery { Filter =
            {
                new FilterOptions { ColumnName = "contactType", ColumnValue = "PERSON", ColumnPredicateOperator = PredicateOperator.And },
                new FilterOptions { ColumnName = "email", ColumnValue = "BOTH", ColumnPredicateOperator = PredicateOperator.And }
            } };

            Assert.Equal("Beta Ltd,Gamma Trading", Names(_contacts.GetList(or)));
            // The email filter does not narrow this result: Beta Ltd's email is not BOTH, yet it
            // is still returned.
            Assert.Equal("Beta Ltd", Names(_contacts.GetList(and)));
        }

        [Fact]
        public void Search_and_counts_take_the_default_option()
        {
            // A filter with no ColumnPredicateOperator set still applies, so it counts the one
            // PERSON.
            var persons = new SimpleQuery { Filter = { new FilterOptions { ColumnName = "contactType", ColumnValue = "PERSON" } } };

            Assert.Equal("Gamma Trading", Names(_contacts.Search("gam*")));
            Assert.Equal(4, _contacts.Count());
            Assert.Equal(1, _contacts.Count(persons));
            Assert.Equal(1, _contacts.Count("trading", null));
            // Text and filter combine: trading matches only Gamma Trading, which is BOTH, so
            // adding the PERSON filter leaves zero.
            Assert.Equal(0, _contacts.Count("trading", persons));
        }

        [Fact]
        public void Match_keeps_the_type_asked_for_and_persons()
        {
            _contacts.Add(Contact(5, "Alpha Co", "C005", ContactTypes.BOTH));

            // Contact 5 shares the name but is BOTH, so asking for SUPPLIER returns only contact
            // 1. Matching needs the whole name, since Alpha alone finds nothing.
            Assert.Equal("1", _contacts.Match("Alpha Co", ContactTypes.SUPPLIER).Single().Id);
            Assert.Equal("Beta Ltd", Names(_contacts.Match("Beta Ltd")));
            Assert.Empty(_contacts.Match("Alpha"));
        }

        [Fact]
        public void MatchExpense_keeps_expense_contact_types()
        {
            // Delta Ship, a SHIP_FROM contact, is found, while the PERSON contact Beta Ltd is not.
            Assert.Equal("Delta Ship", Names(_contacts.MatchExpense("Delta Ship")));
            Assert.Empty(_contacts.MatchExpense("Beta Ltd"));
        }

        [Fact]
        public void MatchContactDuplicate_needs_name_code_and_type()
        {
            _contacts.Add(Contact(5, "epsilon", "c005", ContactTypes.SUPPLIER));

            // Stored as epsilon and c005 but found with Epsilon and C005, so name and code compare
            // without case. The type must be equal, so BOTH misses a SUPPLIER.
            Assert.Equal("5", _contacts.MatchContactDuplicate("C005", "Epsilon", null, null, ContactTypes.SUPPLIER).Single().Id);
            Assert.Empty(_contacts.MatchContactDuplicate("C005", "Epsilon", null, null, ContactTypes.BOTH));
        }

        [Fact]
        public void SearchContact_lists_on_a_blank_query_and_matches_phrases()
        {
            var types = new List<ContactTypes> { ContactTypes.SUPPLIER, ContactTypes.BOTH };

            // A whitespace-only query lists every contact of the given types. Words must appear in
            // phrase order, case aside, so the reversed words find nothing.
            Assert.Equal("Alpha Co,Gamma Trading", Names(_contacts.SearchContact(types, " ")));
            Assert.Equal("Gamma Trading", Names(_contacts.SearchContact(types, "gamma trading")));
            Assert.Empty(_contacts.SearchContact(types, "trading gamma"));
        }

        [Fact]
        public void SearchExpenseContact_lists_on_a_blank_query_and_matches_phrases()
        {
            // A blank query returns the SUPPLIER, SHIP_FROM and BOTH contacts but not the PERSON
            // one. Emails match too, but Beta Ltd, the PERSON, stays out.
            Assert.Equal("Alpha Co,Delta Ship,Gamma Trading", Names(_contacts.SearchExpenseContact("  ")));
            Assert.Equal("Alpha Co", Names(_contacts.SearchExpenseContact("d@alpha.test")));
            Assert.Empty(_contacts.SearchExpenseContact("c@beta.test"));
        }

        [Fact]
        public void Find_by_name_code_and_id()
        {
            Assert.Equal("2", _contacts.Find("Beta Ltd").Id);
            Assert.Equal("3", _contacts.FindCode("C003").Id);
            // Results are sorted before comparing, so the test does not depend on the order
            // FindCode returns.
            Assert.Equal("C001,C004", ServersFixture.Join(_contacts.FindCode(new[] { "C001", "C004" }).OrderBy(c => c.ContactCode), c => c.ContactCode));
            // Name lookup is case-sensitive.
            Assert.Null(_contacts.Find("beta ltd"));
            Assert.Equal("Delta Ship", _contacts.FindById("4").NameLocal);
            Assert.Null(_contacts.FindById("99"));
        }

        [Fact]
        public void SetContactReady_creates_then_changes_the_record_and_IsTakeEs_follows()
        {
            // With no readiness record for the company, IsTakeEs is false. SetContactReady with no
            // argument makes it true, and passing false turns it off again.
            Assert.False(_contacts.IsTakeEs());

            _contacts.SetContactReady();
            Assert.True(_integrity.IsContactReady());
            Assert.True(_contacts.IsTakeEs());

            _contacts.SetContactReady(false);
            Assert.False(_contacts.IsTakeEs());
        }

        [Fact]
        public async Task Company_zero_is_refused()
        {
            // Built from the connection and null alone, the handler refuses each call below.
            // Assert.Throws requires exactly Exception, not a subclass.
            var contacts = new ContactESHandler(_servers.Elasticsearch, null);

            Assert.Throws<Exception>(() => contacts.Add(Contact(1, "x", "x", ContactTypes.PERSON)));
            Assert.Throws<Exception>(() => contacts.Update(Contact(1, "x", "x", ContactTypes.PERSON)));
            await Assert.ThrowsAsync<Exception>(() => contacts.DeleteAsync(1));
            Assert.Throws<Exception>(() => contacts.IsTakeEs());
            Assert.Throws<Exception>(() => contacts.Find(1));
        }
    }
}

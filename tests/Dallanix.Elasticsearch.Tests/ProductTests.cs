/*
 * Integration tests for ProductESHandler. xUnit builds a new instance per test, so the constructor
 * creates the index for a fresh company and adds the same four products each time, and every test
 * starts from them. The products are chosen so that each sort column gives a different order. They
 * also place account 7, unit 1 and category 11 on different sides of different products for the
 * update tests. _integrity is the same handler the product handler receives, which lets IsTakeEs
 * be driven through it.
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
    public class ProductTests : IClassFixture<ServersFixture>
    {
        private readonly long _companyId = ServersFixture.NewCompanyId();
        private readonly IntegrityCheckESHandler _integrity;
        private readonly ProductESHandler _products;
        /// <summary>
        /// This one instance sits on the sell side of products 1 and 4 and the buy side of products
        /// 2, 3 and 4.
        /// </summary>
        private readonly ChartOfAccountESModel _sales = new ChartOfAccountESModel { Id = 7, Code = "4000", NameLocal = "Sales" };

        public ProductTests(ServersFixture servers)
        {
            Assert.True(new ProductIndexingService(_companyId, servers.Elasticsearch.Client, servers.Queue()).CreateIndex());
            _integrity = new IntegrityCheckESHandler(servers.Elasticsearch, _companyId);
            _products = new ProductESHandler(servers.Elasticsearch, _companyId, _integrity);
            Assert.True(_products.Add(new List<ProductESModel>
            {
                new ProductESModel { Id = "1", CompanyId = _companyId, Name = "Apple juice", ProductCode = "P1", SellPrice = 30, SellChartOfAccount = _sales, SellUnit = Option(1, "bottle"), Category = Option(11, "Drinks") },
                new ProductESModel { Id = "2", CompanyId = _companyId, Name = "Banana bread", ProductCode = "P3", SellPrice = 10, BuyChartOfAccount = _sales, BuyUnit = Option(1, "bottle"), Category = Option(12, "Food") },
                new ProductESModel { Id = "3", CompanyId = _companyId, Name = "Cherry pie", ProductCode = "P2", SellPrice = 20, SellChartOfAccount = new ChartOfAccountESModel { Id = 8, Code = "4100" }, BuyChartOfAccount = _sales },
                new ProductESModel { Id = "4", CompanyId = _companyId, Name = "Juice apple mix", ProductCode = "P4", SellPrice = 25, SellChartOfAccount = _sales, BuyChartOfAccount = _sales }
            }));
        }

        private static ItemOptionESModel Option(long id, string name) => new ItemOptionESModel { Id = id, Name = name };

        private static string Names(IEnumerable<ProductESModel> products) => ServersFixture.Join(products, p => p.Name);

        [Theory]
        [InlineData("name", "Apple juice,Banana bread,Cherry pie,Juice apple mix")]
        [InlineData("Code", "Apple juice,Cherry pie,Banana bread,Juice apple mix")]
        [InlineData("sellprice", "Banana bread,Cherry pie,Juice apple mix,Apple juice")]
        public void GetList_sorts_each_column_both_ways(string column, string ascending)
        {
            // Codes P1, P3, P2, P4 and prices 30, 10, 20, 25 break name order. By code the order
            // is Apple, Cherry, Banana, Juice, and by sell price (10, 20, 25, 30) it is Banana,
            // Cherry, Juice, Apple. Column names arrive in mixed case. Descending must be the
            // exact reverse, and an empty query is expected in name order.
            Assert.Equal(ascending, Names(_products.GetList(new SimpleQuery { SortBy = { new SortOptions { name = column, sortOrder = OrderBy.ASCENDING } } })));
            Assert.Equal(string.Join(",", ascending.Split(',').Reverse()), Names(_products.GetList(new SimpleQuery { SortBy = { new SortOptions { name = column, sortOrder = OrderBy.DESC } } })));
            Assert.Equal("Apple juice,Banana bread,Cherry pie,Juice apple mix", Names(_products.GetList(new SimpleQuery())));
        }

        [Fact]
        public async Task Update_and_delete_reach_the_stored_products()
        {
            // Product 4 is written with only these fields, and the later Find reads back the new
            // price of 99.
            Assert.True(_products.Update(new ProductESModel { Id = "4", CompanyId = _companyId, Name = "Kiwi", ProductCode = "P4", SellPrice = 99 }));
            Assert.True(await _products.DeleteAsync(new long[] { 1, 2 }));

            Assert.Equal("Cherry pie,Kiwi", Names(_products.GetList(new SimpleQuery())));
            Assert.Equal(99, _products.Find(4).SellPrice);
        }

        [Fact]
        public void Search_and_count_free_text()
        {
            // Both names holding apple match, whatever the word order.
            Assert.Equal("Apple juice,Juice apple mix", Names(_products.Search("apple")));
            // The terms match product codes regardless of case, and either term counts: P1 is
            // Apple juice and P2 is Cherry pie, giving 2.
            Assert.Equal(2, _products.Count("p1 p2"));
        }

        [Fact]
        public void SearchProduct_lists_blank_queries_and_matches_phrases_and_prefixes()
        {
            // A blank query lists all products rather than none.
            Assert.Equal("Apple juice,Banana bread,Cherry pie,Juice apple mix", Names(_products.SearchProduct(" ")));
            // A full phrase must keep its word order, so Juice apple mix does not match.
            Assert.Equal("Apple juice", Names(_products.SearchProduct("apple juice")));
            // ap matches both names holding apple, whether or not that word starts the name.
            Assert.Equal("Apple juice,Juice apple mix", Names(_products.SearchProduct("ap")));
            // A null query with 2 returns the first two in name order.
            Assert.Equal("Apple juice,Banana bread", Names(_products.SearchProduct(null, 2)));
        }

        [Fact]
        public void Find_by_name_and_code()
        {
            Assert.Equal("3", _products.Find("Cherry pie").Id);
            Assert.Equal("Banana bread", _products.FindCode("P3").Name);
            // An unknown code gives null, not an exception.
            Assert.Null(_products.FindCode("P9"));
        }

        [Fact]
        public void UpdateChart_changes_the_side_that_carries_the_account()
        {
            // Every copy of account 7 is replaced: on the sell side of product 1, the buy side of
            // products 2 and 3, and both sides of product 4. Product 3's sell account 8 keeps code
            // 4100, and sides that had no account stay null.
            Assert.True(_products.UpdateChart(new ChartOfAccountESModel { Id = 7, Code = "4001", NameLocal = "Sales new", NameForeign = "Sales EN" }));

            // Results are read by position, so they are expected in the order of the ids asked
            // for.
            var products = _products.Find(new long[] { 1, 2, 3, 4 });
            Assert.Equal("Sales new", products[0].SellChartOfAccount.NameLocal);
            Assert.Equal("4001", products[1].BuyChartOfAccount.Code);
            Assert.Null(products[1].SellChartOfAccount);
            Assert.Equal("4100", products[2].SellChartOfAccount.Code);
            Assert.Equal("Sales EN", products[2].BuyChartOfAccount.NameForeign);
            Assert.Equal("4001 4001", products[3].SellChartOfAccount.Code + " " + products[3].BuyChartOfAccount.Code);
        }

        [Fact]
        public void UpdateUnit_renames_the_unit_on_either_side()
        {
            // Unit 1 is product 1's sell unit and product 2's buy unit; both are renamed, and
            // product 1's empty buy unit stays null.
            Assert.True(_products.UpdateUnit(Option(1, "can")));

            var products = _products.Find(new long[] { 1, 2 });
            Assert.Equal("can", products[0].SellUnit.Name);
            Assert.Equal("can", products[1].BuyUnit.Name);
            Assert.Null(products[0].BuyUnit);
        }

        [Fact]
        public void UpdateCategory_renames_only_that_category()
        {
            // Category 11 belongs only to product 1, so product 2's category 12 keeps its name.
            Assert.True(_products.UpdateCategory(Option(11, "Beverages")));

            Assert.Equal("Beverages", _products.Find(1).Category.Name);
            Assert.Equal("Food", _products.Find(2).Category.Name);
        }

        [Fact]
        public void UpdateStockOnHand_sets_each_products_stock()
        {
            Assert.True(_products.UpdateStockOnHand(new List<StockCardESModel>
            {
                new StockCardESModel { ProductId = 1, Remaining = 5 },
                new StockCardESModel { ProductId = 2, Remaining = 7.5m }
            }));

            // Product 3 is not in the list and reads 0; the 0.# format prints 5, 7.5 and 0.
            Assert.Equal("5,7.5,0", string.Join(",", _products.Find(new long[] { 1, 2, 3 }).Select(p => p.StockOnHand.ToString("0.#"))));
        }

        [Fact]
        public void UpdateBroughtForward_sets_stock_and_date_together()
        {
            // The stock and the brought-forward date are written in one call, and both read back
            // on product 3.
            Assert.True(_products.UpdateBroughtForward(new BroughtForwardESModel { ProductId = 3, Remaining = 9, BroughtForwardOn = new DateTime(2026, 1, 31) }));

            var product = _products.Find(3);
            Assert.Equal(9, product.StockOnHand);
            Assert.Equal(new DateTime(2026, 1, 31), product.BroughtForwardOn);
        }

        [Fact]
        public void IsTakeEs_waits_for_SetProductReady()
        {
            // The product flag in this company's integrity record starts unset. It is then set
            // through the same handler the product handler was given.
            Assert.False(_products.IsTakeEs());

            _integrity.SetProductReady();

            Assert.True(_products.IsTakeEs());
        }
    }
}

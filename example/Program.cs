// A caller's part: one company's index and alias, two products, and a search over them.
using Core;
using Dallanix.Elasticsearch;
using Dallanix.Elasticsearch.Handlers.Mongo;
using Dallanix.Elasticsearch.Services;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            // One company id goes to the indexing service, both handlers and the CompanyId of both
            // products.
            const long companyId = 1001;

            // The queue handler is disposed first and the Elasticsearch context last, in reverse
            // order of creation, when the block ends or throws.
            using (var elasticsearch = new ElasticsearchDBContext(settings["elasticsearchUrl"], settings["awsAccessKey"], settings["awsSecretKey"]))
            using (var queue = new IndexQueueMongoDataHandler(new GLMongoDBContext(settings["mongoConnectionString"], settings["mongoDatabase"])))
            {
                // Runs before any product is added; its result is only printed and not checked, so
                // the calls below run whatever it returns.
                Console.WriteLine("CreateIndex: " + new ProductIndexingService(companyId, elasticsearch.Client, queue).CreateIndex());

                var integrity = new IntegrityCheckESHandler(elasticsearch, companyId);
                // Receives the same integrity handler that SetProductReady is called on below, so
                // both calls act on one object.
                var products = new ProductESHandler(elasticsearch, companyId, integrity);
                products.Add(new List<ProductESModel>
                {
                    new ProductESModel { Id = "1", CompanyId = companyId, ProductCode = "P-001", Name = "Apple juice", SellPrice = 45m },
                    new ProductESModel { Id = "2", CompanyId = companyId, ProductCode = "P-002", Name = "Banana bread", SellPrice = 60m }
                });
                integrity.SetProductReady();
                Console.WriteLine("IsTakeEs: " + products.IsTakeEs());

                foreach (var product in products.SearchProduct())
                {
                    Console.WriteLine("{0} {1} {2}", product.ProductCode, product.Name, product.SellPrice);
                }
            }
        }
    }
}

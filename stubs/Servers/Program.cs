// Starts the in-memory Elasticsearch and MongoDB replacements on loopback until the process is ended.
// Arguments: [elasticsearch port, 9200 by default] [mongodb port, 27017 by default].
using System;
using System.Threading;

namespace Servers
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var elasticsearch = new ElasticsearchServer(args.Length > 0 ? int.Parse(args[0]) : 9200);
            var mongo = new MongoServer(args.Length > 1 ? int.Parse(args[1]) : 27017);
            elasticsearch.Start();
            mongo.Start();
            Console.WriteLine("Elasticsearch on 127.0.0.1:{0}, MongoDB on 127.0.0.1:{1}", elasticsearch.Port, mongo.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

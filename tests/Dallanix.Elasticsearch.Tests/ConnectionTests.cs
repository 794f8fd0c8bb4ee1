/*
 * Checks that ElasticsearchDBContext signs its requests with AWS Signature Version 4, using a
 * loopback HttpListener in place of a node. Serve records each request's headers into a shared
 * list and answers with fixed node info. The test makes one IndexExists call, closes the listener,
 * then checks the recorded headers.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Dallanix.Elasticsearch.Tests
{
    public class ConnectionTests
    {
        private const string Root = "{\"version\":{\"number\":\"7.17.0\",\"build_flavor\":\"default\"},\"tagline\":\"You Know, for Search\"}";

        // Records each request's headers and answers as an Elasticsearch 7.17 node would.
        private static async Task Serve(HttpListener listener, List<NameValueCollection> requests)
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Serve's continuations may run off the test thread, so adds to the shared list
                // are locked.
                lock (requests)
                {
                    requests.Add(context.Request.Headers);
                }
                var body = Encoding.UTF8.GetBytes(Root);
                context.Response.Headers["X-elastic-product"] = "Elasticsearch";
                context.Response.ContentType = "application/json";
                if (context.Request.HttpMethod != "HEAD")
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        [Fact]
        public void Every_request_is_signed_with_AWS_Signature_Version_4()
        {
            // Port 0 makes the OS pick a free port, which is read back and released for
            // HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var requests = new List<NameValueCollection>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            _ = Serve(listener, requests);
            try
            {
                Assert.True(new ElasticsearchDBContext("http://127.0.0.1:" + port, "AKIDTEST", "secret").Client.IndexExists("companies").Exists);
            }
            finally
            {
                listener.Close();
            }

            // The single IndexExists call is expected to send exactly two requests.
            Assert.Equal(2, requests.Count);
            Assert.All(requests, headers =>
            {
                var amzDate = headers["X-Amz-Date"];
                Assert.Matches(@"^\d{8}T\d{6}Z$", amzDate);
                // The scope date is the first eight characters of X-Amz-Date, and the signature
                // must be 64 lowercase hex characters, the length of an HMAC-SHA256 in hex.
                Assert.Matches("^" + Regex.Escape("AWS4-HMAC-SHA256 Credential=AKIDTEST/" + amzDate.Substring(0, 8) + "/ap-southeast-1/es/aws4_request, SignedHeaders=host;x-amz-date, Signature=") + "[0-9a-f]{64}$", headers["Authorization"]);
            });
        }
    }
}

// Replaces Elasticsearch.Net.Aws, which no package registry serves here: an Elasticsearch.Net
// HttpConnection that signs every request with AWS Signature Version 4 for the service "es".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Elasticsearch.Net.Aws
{
    /// <summary>
    /// Unlike AwsCredentials in Elasticsearch.Net.Aws, which also carries a session Token, this
    /// stub holds only the access and secret keys, and Sign adds no X-Amz-Security-Token header.
    /// </summary>
    public class AwsCredentials
    {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
    }

    public class StaticCredentialsProvider
    {
        public StaticCredentialsProvider(AwsCredentials credentials)
        {
            Credentials = credentials;
        }

        public AwsCredentials Credentials { get; private set; }
    }

    public class AwsHttpConnection : HttpConnection
    {
        private readonly string _region;
        private readonly StaticCredentialsProvider _credentialsProvider;

        public AwsHttpConnection(string region, StaticCredentialsProvider credentialsProvider)
        {
            _region = region;
            _credentialsProvider = credentialsProvider;
        }

        protected override HttpWebRequest CreateHttpWebRequest(RequestData requestData)
        {
            var request = base.CreateHttpWebRequest(requestData);
            var payload = new MemoryStream();
            requestData.PostData?.Write(payload, requestData.ConnectionSettings);
            Sign(request, payload.ToArray(), DateTime.UtcNow);
            return request;
        }

        private void Sign(HttpWebRequest request, byte[] payload, DateTime now)
        {
            var credentials = _credentialsProvider.Credentials;
            var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'");
            var date = now.ToString("yyyyMMdd");
            var uri = request.RequestUri;
            request.Headers["X-Amz-Date"] = amzDate;

            var query = string.Join("&", uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Contains("=") ? p : p + "=").OrderBy(p => p, StringComparer.Ordinal));
            var canonicalRequest = string.Join("\n", request.Method, uri.AbsolutePath, query,
                "host:" + uri.Authority, "x-amz-date:" + amzDate, "", "host;x-amz-date", Hex(Sha256(payload)));
            var scope = date + "/" + _region + "/es/aws4_request";
            var stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + Hex(Sha256(Encoding.UTF8.GetBytes(canonicalRequest)));

            var key = Hmac(Encoding.UTF8.GetBytes("AWS4" + credentials.SecretKey), date);
            key = Hmac(Hmac(Hmac(key, _region), "es"), "aws4_request");
            request.Headers["Authorization"] = "AWS4-HMAC-SHA256 Credential=" + credentials.AccessKey + "/" + scope
                + ", SignedHeaders=host;x-amz-date, Signature=" + Hex(Hmac(key, stringToSign));
        }

        private static byte[] Hmac(byte[] key, string data)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            }
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}

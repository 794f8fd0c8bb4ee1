/*
 * Builds a NEST client for a single Elasticsearch endpoint whose requests are signed with AWS
 * credentials.
 */
using Elasticsearch.Net.Aws;
using Elasticsearch.Net;
using Nest;
using StackExchange.Redis;
using System;

namespace Dallanix.Elasticsearch
{
    public class ElasticsearchDBContext : IESDBContext
    {
        public ElasticsearchDBContext(string connectionstring, string accessKeyId, string secretKeyId)
        {
            SingleNodeConnectionPool _connectionPool = new SingleNodeConnectionPool(new Uri(connectionstring));
            AwsCredentials _awsCredentials = new AwsCredentials();
            _awsCredentials.AccessKey = accessKeyId;
            _awsCredentials.SecretKey = secretKeyId;
            StaticCredentialsProvider _staticCredentialsProvider = new StaticCredentialsProvider(_awsCredentials);
            // Requests are signed with the given static access and secret keys for a fixed AWS
            // region.
            AwsHttpConnection _httpConnection = new AwsHttpConnection("ap-southeast-1", _staticCredentialsProvider);

            var _configurationSettings = new ConnectionSettings(_connectionPool, _httpConnection);

            Client = new ElasticClient(_configurationSettings);
        }

        public ElasticClient Client
        {
            get;
            private set;
        }

        /// <summary>
        /// Only clears the reference, so handlers that already copied Client keep using it.
        /// </summary>
        public void Dispose()
        {
            Client = null;
        }
    }
}

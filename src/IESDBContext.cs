/*
 * Exposes a NEST ElasticClient and disposal to Elasticsearch handlers.
 */
using Nest;
using System;

namespace Dallanix.Elasticsearch
{
    public interface IESDBContext : IDisposable
    {
        ElasticClient Client { get; }
    }
}

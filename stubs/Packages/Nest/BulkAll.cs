// Part of the replacement for NEST 5.x: BulkAll indexes documents in batches in the background
// and reports each batch, a failure and the end to an observer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Nest
{
    public interface IBulkAllResponse
    {
    }

    /// <summary>
    /// Carries nothing, unlike NEST's BulkAllResponse, which reports the page number and the
    /// retries.
    /// </summary>
    public class BulkAllResponse : IBulkAllResponse
    {
    }

    public class BulkAllDescriptor<T>
    {
        internal string IndexName { get; private set; }
        internal bool Refresh { get; private set; }
        internal int BatchSize { get; private set; } = 1000;

        public BulkAllDescriptor<T> Index(Indices index)
        {
            IndexName = index.ToString();
            return this;
        }

        public BulkAllDescriptor<T> RefreshOnCompleted(bool refresh = true)
        {
            Refresh = refresh;
            return this;
        }

        public BulkAllDescriptor<T> Size(int size)
        {
            BatchSize = size;
            return this;
        }
    }

    public class BulkAllObserver : IObserver<IBulkAllResponse>
    {
        private readonly Action<IBulkAllResponse> _onNext;
        private readonly Action<Exception> _onError;
        private readonly Action _onCompleted;

        public BulkAllObserver(Action<IBulkAllResponse> onNext = null, Action<Exception> onError = null, Action onCompleted = null)
        {
            _onNext = onNext;
            _onError = onError;
            _onCompleted = onCompleted;
        }

        public void OnNext(IBulkAllResponse value) => _onNext?.Invoke(value);
        public void OnError(Exception error) => _onError?.Invoke(error);
        public void OnCompleted() => _onCompleted?.Invoke();
    }

    public class BulkAllObservable<T> : IObservable<IBulkAllResponse> where T : class
    {
        private readonly ElasticClient _client;
        private readonly List<T> _documents;
        private readonly BulkAllDescriptor<T> _descriptor;

        internal BulkAllObservable(ElasticClient client, IEnumerable<T> documents, BulkAllDescriptor<T> descriptor)
        {
            _client = client;
            _documents = documents.ToList();
            _descriptor = descriptor;
        }

        /// <summary>
        /// Returns at once; the batches are sent in the background.
        /// </summary>
        public IDisposable Subscribe(IObserver<IBulkAllResponse> observer) => Task.Run(() => Run(observer));

        private void Run(IObserver<IBulkAllResponse> observer)
        {
            try
            {
                // Sends the batches one at a time and gives up at the first failed batch; NEST's
                // BulkAll can run several batches at once and retry failed ones with back-off.
                for (var page = 0; page * _descriptor.BatchSize < _documents.Count; page++)
                {
                    var response = _client.IndexMany(_documents.Skip(page * _descriptor.BatchSize).Take(_descriptor.BatchSize), _descriptor.IndexName);
                    if (!response.IsValid)
                    {
                        throw new Exception("BulkAll failed on page " + page + ": " + response.DebugInformation, response.OriginalException);
                    }
                    observer.OnNext(new BulkAllResponse());
                }
                if (_descriptor.Refresh)
                {
                    _client.Refresh(_descriptor.IndexName);
                }
            }
            catch (Exception exception)
            {
                observer.OnError(exception);
                return;
            }
            observer.OnCompleted();
        }
    }
}

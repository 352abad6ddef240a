/*
 * Starts a StandInServer on a free loopback port for one test. It exposes a SearchServiceClient
 * and per-index SearchIndexClients that target the same base URI. Dispose shuts the server down.
 * The static helpers build documents and action batches for the index tests.
 */
using ElasticsearchStandIn;
using ElleLix.Search.Client;
using ElleLix.Search.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ElleLix.Search.Client.Tests
{
    /// <summary>
    /// The Elasticsearch stand-in, started in-process on a free loopback port for one test.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly StandInServer server;

        public StandIn()
        {
            BaseUri = new Uri($"http://127.0.0.1:{FreePort()}/");
            server = new StandInServer(BaseUri.ToString());
            server.Start();
            Service = new SearchServiceClient(BaseUri);
        }

        public Uri BaseUri { get; }

        public SearchServiceClient Service { get; }

        public SearchIndexClient Index(string indexName) => new SearchIndexClient(BaseUri, indexName);

        /// <summary>
        /// Writes the documents with Upload and returns the client of their index.
        /// </summary>
        public async Task<SearchIndexClient> Upload(string indexName, params Document[] documents)
        {
            SearchIndexClient client = Index(indexName);
            // Upload asserts success here, so a failed write stops the test at this point instead
            // of surfacing later as a wrong query result.
            DocumentIndexResponse response = await client.Documents.IndexAsync(Batch(IndexActionType.Upload, documents), CancellationToken.None);
            Assert.True(response.Success);
            return client;
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // caller can bind that port again.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Every document in the batch gets the same action type, in the given order.
        /// </summary>
        public static IndexBatch Batch(IndexActionType actionType, params Document[] documents) =>
            new IndexBatch { Actions = documents.Select(d => new IndexAction { Document = d, ActionType = actionType }).ToList() };

        /// <summary>
        /// Arguments alternate between name and value, so Doc("id", "1", "name", "pump") gives two
        /// entries. Names must be strings, and an odd count throws IndexOutOfRangeException on the
        /// last name.
        /// </summary>
        public static Document Doc(params object[] pairs)
        {
            var document = new Document();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                document[(string)pairs[i]] = pairs[i + 1];
            }
            return document;
        }
    }
}

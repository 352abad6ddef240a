/*
 * Client for one index. It builds its own ElasticClient with that index as the default and exposes
 * document operations bound to this instance. The private constructor runs first through this(),
 * so DocumentOperations gets the instance before the client is assigned.
 */
using ElleLix.Search.Client.Logging;
using ElleLix.Search.Client.Models;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElleLix.Search.Client
{
    public class SearchIndexClient : ISearchIndexClient
    {
        private IDocumentOperations _documents;

       
        private ElasticClient _client;
        private Uri _baseUri;

        private string _indexName;

        /// <summary>
        /// Returns each suffix that starts at position 1 or later, skipping suffixes that begin
        /// with a space, with duplicates removed. For "ab cd" this gives "b cd", "cd" and "d". The
        /// full value is never included. An empty or one-character value gives an empty array.
        /// </summary>
        public static string[] SubstringAnalyzer(string originalValue)
        {
            List<string> values = new List<string>();
            for (int index = 1; index < originalValue.Length; index++)
            {
                if (!originalValue.Substring(index).StartsWith(" "))
                {
                    values.Add(originalValue.Substring(index));
                }
            }

            return values.Distinct().ToArray();
        }

        public Uri BaseUri
        {
            get { return _baseUri; }
        }

        public IDocumentOperations Documents
        {
            get { return _documents; }
        }

        public ElasticClient Client
        {
            get { return _client; }
        }

        public string IndexName
        {
            get { return _indexName; }
        }

        public SearchIndexClient(Uri baseUri, string indexName)
            : this()
        {
            // Only the index name is checked. baseUri is passed on unchecked.
            if (string.IsNullOrWhiteSpace(indexName))
            {
                SearchClientLogger.LogError("IndexName is empty.");
                throw new ArgumentNullException("indexName");
            }
            _baseUri = baseUri;
            _indexName = indexName;
            var connection = new ConnectionSettings(_baseUri).DefaultIndex(_indexName);
            // Buffers request and response bodies so they stay readable after a call.
            connection.DisableDirectStreaming(true);
            this._client = new ElasticClient(connection);
        }

        private SearchIndexClient()
        {
            _documents = new DocumentOperations(this);

        }
    }
}

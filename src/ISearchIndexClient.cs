using Nest;
using System;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Client to query a search index.
    /// </summary>
    public interface ISearchIndexClient
    {
        /// <summary>
        /// Service address this client targets.
        /// </summary>
        Uri BaseUri { get; }

        IDocumentOperations Documents { get; }

        /// <summary>
        /// Gives direct access to the NEST client for calls not wrapped here.
        /// </summary>
        ElasticClient Client { get;  }

    }
}

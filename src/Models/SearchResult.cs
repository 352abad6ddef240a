namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// One hit of a search: the document, its highlights and its score.
    /// </summary>
    public class SearchResult
    {
        public Document Document { get; set; }

        public HitHighlights Highlights { get; set; }

        public double Score { get; set; }
    }
}

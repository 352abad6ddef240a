namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// One document and what to do with it.
    /// </summary>
    public class IndexAction
    {
        public Document Document { get; set; }

        public IndexActionType ActionType { get; set; }
    }
}

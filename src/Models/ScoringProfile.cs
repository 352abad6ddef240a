namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// A named set of text weights.
    /// </summary>
    public class ScoringProfile
    {
        public string Name { get; set; }

        public TextWeights TextWeights { get; set; }
    }
}

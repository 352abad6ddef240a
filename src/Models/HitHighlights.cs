using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Highlighted values of one hit, by field name.
    /// </summary>
    public class HitHighlights : Dictionary<string, IList<string>>
    {
    }
}

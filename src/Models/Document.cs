using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// A document as field names and values; the key "id" holds its id.
    /// </summary>
    public class Document : Dictionary<string, object>
    {
    }
}

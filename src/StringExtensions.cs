namespace ElleLix.Search.Client
{
    /// <summary>
    /// String helpers used when building queries.
    /// </summary>
    internal static class StringExtensions
    {
        /// <summary>
        /// True when the value holds any of the given characters.
        /// </summary>
        internal static bool HasSpecialCharacters(this string value, string specialCharacters)
        {
            return value.IndexOfAny(specialCharacters.ToCharArray()) >= 0;
        }
    }
}

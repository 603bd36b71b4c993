namespace Model.ViewModel
{
    public static class StringExtensions
    {
        /// <summary>
        /// The string cut to at most maxLength characters.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            // A null value throws. "abcdef".Truncate(4) gives "abcd"; shorter strings come back
            // unchanged.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}

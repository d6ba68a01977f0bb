using System;
using System.Globalization;
using System.Text;

namespace MIROVIA.Core
{
    /// <summary>
    /// Addresses, codes and queries made from text.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// A URL slug: lower case, accents removed, other characters to single dashes, at most
        /// maxLength characters.
        /// </summary>
        public static string ToUrl(this string text, int maxLength)
        {
            var builder = new StringBuilder();
            foreach (char c in text.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD).ToLowerInvariant())
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (c is >= 'a' and <= 'z' or >= '0' and <= '9') builder.Append(c);
                else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
            }
            var url = builder.ToString();
            return url[..Math.Min(url.Length, maxLength)].Trim('-');
        }

        /// <summary>
        /// Another address: the url with a random suffix.
        /// </summary>
        public static string ChangeUrl(this string url) => $"{url}-{Guid.NewGuid().ToString("N")[..6]}";

        /// <summary>
        /// A Code made from a Name: its slug in upper case.
        /// </summary>
        public static string GetCodeByName(this string name) => name.ToUrl(96).ToUpperInvariant();

        /// <summary>
        /// The query whose rows go into the temporary table #a, which it returns, followed by the
        /// relationship query rShip, which may read #a.
        /// </summary>
        public static string InsertInto(this string query, string rShip) => $"SELECT * INTO #a FROM ({query}) AS a; SELECT * FROM #a; {rShip}";
    }
}

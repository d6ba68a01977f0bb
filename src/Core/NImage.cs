namespace MIROVIA.Core
{
    /// <summary>
    /// An image value, stored as JSON (see HasConversions); two images with the same address are
    /// equal, so an unchanged image counts as unchanged.
    /// </summary>
    public record NImage
    {
        public string Url { set; get; }
    }

    public static class NImageExtensions
    {
        /// <summary>
        /// The address the view shows; null for no image.
        /// </summary>
        public static string Get(this NImage image) => image?.Url;
    }
}

/*
 * One headline link: the anchor text and its absolute URL.
 */
namespace AutoUpdate
{
    public class NewsItem
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
    }
}

/*
 * Downloads a page, parses it with HtmlAgilityPack and turns its links into NewsItem entries,
 * trying XPath selectors in order and keeping the results of the first one that yields anything.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using HtmlAgilityPack;

namespace AutoUpdate
{
    public static class NewsParser
    {
        private static readonly string[] Selectors =
        {
            "//article//a[@href]",
            "//*[contains(@class, 'news')]//a[@href]",
            "//h2//a[@href] | //h3//a[@href]"
        };

        public static async Task<List<NewsItem>> GetNewsAsync(string url)
        {
            using var http = new HttpClient();
            var html = await http.GetStringAsync(url);
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            var pageUri = new Uri(url);

            var news = new List<NewsItem>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var selector in Selectors)
            {
                var anchors = doc.DocumentNode.SelectNodes(selector);
                if (anchors == null) continue;

                foreach (var a in anchors)
                {
                    var title = HtmlEntity.DeEntitize(a.InnerText).Trim();
                    if (string.IsNullOrWhiteSpace(title)) continue;
                    // Resolves relative hrefs against the page URL; absolute hrefs pass through
                    // unchanged, and hrefs the Uri class rejects are skipped.
                    if (!Uri.TryCreate(pageUri, a.GetAttributeValue("href", ""), out var link)) continue;
                    var absolute = link.ToString();
                    // Duplicates are dropped by absolute URL, keeping the first title seen.
                    if (seen.Add(absolute))
                        news.Add(new NewsItem { Title = title, Url = absolute });
                }
                // A selector that matched only blank-text anchors leaves the list empty and falls
                // through to the next one.
                if (news.Count > 0) break;
            }
            return news;
        }
    }
}

/*
 * Fetches an RSS feed over HTTP and turns its first few item elements into NewsItem objects for
 * display. GetNewsAsync downloads the text and passes it to ParseRss, which cleans each
 * description with StripHtml and each pubDate with ParseDate. Any failure, whether from the
 * network, from parsing or from a feed with no items, ends in GetDefaultNews. Callers therefore
 * always receive a non-empty list and never an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using SelmeNex.Models;

namespace SelmeNex.Services
{
    public class NewsService
    {
        private readonly HttpClient _httpClient;
        private readonly string _newsUrl;
        /// <summary>
        /// Upper bound on the number of items taken from the feed; the constructor defaults it to
        /// 4.
        /// </summary>
        private readonly int _maxItems;

        public NewsService(string newsUrl, int maxItems = 4)
        {
            _newsUrl = newsUrl;
            _maxItems = maxItems;
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public async Task<List<NewsItem>> GetNewsAsync()
        {
            try
            {
                var xml = await _httpClient.GetStringAsync(_newsUrl);
                return ParseRss(xml);
            }
            catch (Exception)
            {
                return GetDefaultNews();
            }
        }

        private List<NewsItem> ParseRss(string xml)
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                // Descendants finds item elements at any depth, so the usual channel/item nesting
                // works. Take keeps the first _maxItems in document order.
                var items = doc.Descendants("item")
                    .Take(_maxItems)
                    .Select(item => new NewsItem
                    {
                        Title = item.Element("title")?.Value ?? "Без заголовка",
                        Description = StripHtml(item.Element("description")?.Value ?? ""),
                        Link = item.Element("link")?.Value ?? "",
                        Date = ParseDate(item.Element("pubDate")?.Value)
                    })
                    .ToList();

                return items.Count > 0 ? items : GetDefaultNews();
            }
            catch
            {
                return GetDefaultNews();
            }
        }

        /// <summary>
        /// Caps the cleaned text at 150 characters: a 200-character description becomes its first
        /// 147 characters plus three dots, which is exactly 150.
        /// </summary>
        private string StripHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";

            // Простое удаление HTML тегов
            var result = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", "");
            // Entities are decoded after the tag regex runs, so an encoded &lt;b&gt; survives as
            // literal text instead of being removed.
            result = System.Net.WebUtility.HtmlDecode(result);
            result = result.Trim();
            
            // Ограничиваем длину
            if (result.Length > 150)
                result = result.Substring(0, 147) + "...";

            return result;
        }

        /// <summary>
        /// A missing or unparseable date falls back to the current local time, so such an item
        /// looks brand new; TryParse follows the current culture.
        /// </summary>
        private DateTime ParseDate(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
                return DateTime.Now;

            if (DateTime.TryParse(dateStr, out var date))
                return date;

            return DateTime.Now;
        }

        private List<NewsItem> GetDefaultNews()
        {
            return new List<NewsItem>
            {
                new NewsItem
                {
                    Title = "Добро пожаловать на MivoNex.example!",
                    Description = "Официальный апдейтер для сервера MivoNex",
                    Date = DateTime.Now,
                    Link = "https://mivonex.example"
                }
            };
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}

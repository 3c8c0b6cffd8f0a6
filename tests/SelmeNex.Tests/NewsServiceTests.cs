/*
 * Tests that NewsService turns an RSS feed served by TestServer into cleaned items, capped in
 * number and with missing titles filled in. An absent, empty or malformed feed must yield a single
 * welcome item.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using SelmeNex.Services;
using Xunit;

namespace SelmeNex.Tests
{
    public class NewsServiceTests
    {
        [Fact]
        public async Task FeedGivesFirstItemsCleaned()
        {
            var longText = new string('я', 200);
            using var server = new TestServer();
            // The description is escaped twice: XML decoding leaves markup and the text "&amp;",
            // so the expected "&" shows that tags are stripped and the entity is decoded once
            // more.
            server.Files["/news.xml"] = Encoding.UTF8.GetBytes("<rss version=\"2.0\"><channel>"
                + "<item><title>Первая</title><description>&lt;p&gt;Новое &lt;b&gt;обновление&lt;/b&gt; &amp;amp; патч&lt;/p&gt;</description>"
                + "<link>http://news/1</link><pubDate>Tue, 01 Dec 2026 12:00:00 GMT</pubDate></item>"
                + $"<item><title>Вторая</title><description>{longText}</description></item>"
                + "<item><description>без заголовка</description></item>"
                + "<item><title>Четвёртая</title></item>"
                + "<item><title>Пятая</title></item>"
                + "</channel></rss>");

            // The limit of 4 drops "Пятая", and the third item, which has no title, gets "Без
            // заголовка".
            var news = await new NewsService(server.Url + "/news.xml", 4).GetNewsAsync();

            Assert.Equal(new[] { "Первая", "Вторая", "Без заголовка", "Четвёртая" }, news.ConvertAll(item => item.Title));
            Assert.Equal("Новое обновление & патч", news[0].Description);
            Assert.Equal("http://news/1", news[0].Link);
            // The pubDate is GMT and is compared after ToUniversalTime, so the parsed Date may be
            // local.
            Assert.Equal(new DateTime(2026, 12, 1, 12, 0, 0), news[0].Date.ToUniversalTime());
            // The 200-character text is cut to 147 characters plus "...", 150 in all.
            Assert.Equal(longText.Substring(0, 147) + "...", news[1].Description);
        }

        [Fact]
        public async Task BadFeedGivesDefaultItem()
        {
            using var server = new TestServer();
            server.Files["/empty.xml"] = Encoding.UTF8.GetBytes("<rss><channel></channel></rss>");
            server.Files["/broken.xml"] = Encoding.UTF8.GetBytes("<rss><channel><item>");

            // "/missing.xml" is not in Files, so the server answers 404.
            foreach (var path in new[] { "/missing.xml", "/empty.xml", "/broken.xml" })
            {
                var news = await new NewsService(server.Url + path).GetNewsAsync();

                Assert.StartsWith("Добро пожаловать", Assert.Single(news).Title);
            }
        }
    }
}

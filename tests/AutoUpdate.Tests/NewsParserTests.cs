/*
 * Runs NewsParser against a local HttpListener that serves fixed HTML, so link selection, entity
 * decoding and HTTP errors are tested without outside network access.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AutoUpdate.Tests
{
    public class NewsParserTests : IDisposable
    {
        /// <summary>
        /// Built so the article selector wins: the menu h2 link is never reached, /tin/1 appears
        /// twice and keeps its first title, and the blank-text /tin/2 is skipped, leaving two
        /// items.
        /// </summary>
        private const string ArticlesPage =
            "<html><body><div class=\"menu\"><h2><a href=\"/menu\">Menu</a></h2></div>" +
            "<article><a href=\"/tin/1\">  Bảo trì &amp; cập nhật </a></article>" +
            "<article><a href=\"https://other.example/su-kien\">Sự kiện</a><a href=\"/tin/1\">Bảo trì lại</a><a href=\"/tin/2\"> </a></article>" +
            "</body></html>";

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;

        public NewsParserTests()
        {
            // Binding a TCP listener to port 0 makes the OS pick a free port, which is then
            // released for HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The serve loop runs unawaited for the life of the test instance.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; }

                var path = context.Request.Url!.AbsolutePath;
                // Every path but /news/ gets a page with no anchors; /missing also gets status
                // 404.
                var body = path == "/news/" ? ArticlesPage : "<html><body><p>Trống</p></body></html>";
                context.Response.StatusCode = path == "/missing" ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public async Task ArticleLinksGiveDecodedTitlesAndAbsoluteUrlsOnce()
        {
            var news = await NewsParser.GetNewsAsync(prefix + "news/");

            Assert.Equal(2, news.Count);
            Assert.Equal("Bảo trì & cập nhật", news[0].Title);
            Assert.Equal(prefix + "tin/1", news[0].Url);
            Assert.Equal("Sự kiện", news[1].Title);
            Assert.Equal("https://other.example/su-kien", news[1].Url);
        }

        [Fact]
        public async Task PageWithoutArticlesGivesEmptyList()
        {
            // No selector matches the empty page, so every SelectNodes call returns null and the
            // list stays empty.
            Assert.Empty(await NewsParser.GetNewsAsync(prefix + "empty"));
        }

        [Fact]
        public async Task HttpErrorThrows()
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => NewsParser.GetNewsAsync(prefix + "missing"));
        }
    }
}

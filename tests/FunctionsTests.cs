/*
 * Tests Functions and YouTubeInfo against local servers. Serve answers one request on a free
 * loopback port with a given body or stub page, and records the request so tests can check its
 * method, content type, body and headers. Load polls YouTubeInfo for about ten seconds at most,
 * and the proxy test uses a raw socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace YTDOWNLOADER.Tests
{
    public class FunctionsTests
    {
        Functions functions = new Functions();
        /// <summary>
        /// The server thread sets these before it writes the response, so they are filled once the
        /// requesting call returns; each Serve call overwrites them.
        /// </summary>
        HttpListenerRequest seen;
        string seenBody;

        static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read and then released for
            // HttpListener to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
        // Answers one request on 127.0.0.1 with body, and keeps the request for the test to read.
        string Serve(string body)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The thread takes one request and ends, so each url answers only once.
            new Thread(() =>
            {
                HttpListenerContext context = listener.GetContext();
                seen = context.Request;
                seenBody = new StreamReader(seen.InputStream).ReadToEnd();
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }).Start();
            return url;
        }
        static string Stub(string name)
        {
            // Stub pages come from a stubs folder beside the test binaries, so they must be copied
            // to the output.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", name));
        }
        static YouTubeInfo Load(string url)
        {
            YouTubeInfo info = new YouTubeInfo();
            info.YTInfo(url);
            // This waits at most 100 times 100 ms, about ten seconds, and stops early once loading
            // finishes or the page turns invalid, leaving the caller to assert which.
            for (int i = 0; i < 100 && !info.isDoneLoading && info.isValid; i++)
            {
                Thread.Sleep(100);
            }
            return info;
        }

        [Fact]
        public void InBetweenGivesTheTextBetweenMarkers()
        {
            Assert.Equal("b", functions.inBetween("<", ">", "a<b>c"));
            // A missing start marker gives an empty string, while a missing end marker gives
            // everything after the start: "a<b c" yields "b c".
            Assert.Equal("", functions.inBetween("[", ">", "a<b>c"));
            Assert.Equal("b c", functions.inBetween("<", "]", "a<b c"));
        }

        [Fact]
        public void RemoveHTMLStripsTagsAndMakesEachLineBreakOneSpace()
        {
            Assert.Equal("a b c", functions.removeHTML("<p>a</p>\r\nb" + Environment.NewLine + "<br/>c"));
        }

        [Fact]
        public void HKPVGetsThePageBody()
        {
            Assert.Equal("page body", functions.HKPV(Serve("page body"), "", "", 10, "", ""));
            Assert.Equal("GET", seen.HttpMethod);
            // A non-empty third argument keeps the method GET even though form data is passed.
            functions.HKPV(Serve(""), "a=1", "g=1", 10, "", "");
            Assert.Equal("GET", seen.HttpMethod);
        }

        [Fact]
        public void HKPVPostsTheFormWithItsReferrer()
        {
            Assert.Equal("posted", functions.HKPV(Serve("posted"), "a=1&b=2", "", 10, "http://ref.example/", ""));
            Assert.Equal("POST", seen.HttpMethod);
            Assert.Equal("application/x-www-form-urlencoded", seen.ContentType);
            Assert.Equal("a=1&b=2", seenBody);
            Assert.Equal("http://ref.example/", seen.Headers["Referer"]);
        }

        [Fact]
        public void HKPVGoesThroughTheProxy()
        {
            // A plain socket, since HttpListener refuses a request for another host.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            string requestLine = null;
            new Thread(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    // A request sent through a proxy carries the absolute URL in its request line,
                    // which is what the test checks.
                    requestLine = reader.ReadLine();
                    // Reads header lines until the blank line that ends them, before replying.
                    while (!String.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nproxied");
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                proxy.Stop();
            }).Start();
            // The .invalid domain never resolves, so "proxied" can only come back by way of the
            // proxy.
            Assert.Equal("proxied", functions.HKPV("http://video.invalid/watch?v=1", "", "", 10, "", "http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port + "/"));
            Assert.Equal("GET http://video.invalid/watch?v=1 HTTP/1.1", requestLine);
        }

        [Fact]
        public void ChannelVideoIDSListsEachLinkedVideoOnceInPageOrder()
        {
            Assert.Equal("first01,second2,third03", functions.channelVideoIDS(Serve(Stub("channel.html"))));
            // A plain watch link is put at the start of the body, and the unchanged result shows
            // channelVideoIDS doesn't take IDs from such anchors.
            string withPlainLink = Stub("channel.html").Replace("<body>", "<body><a href=\"/watch?v=other99\">Other</a>");
            Assert.Equal("first01,second2,third03", functions.channelVideoIDS(Serve(withPlainLink)));
        }

        [Fact]
        public void YTInfoFillsEveryFieldFromTheWatchPage()
        {
            YouTubeInfo info = Load(Serve(Stub("watch.html")));
            Assert.True(info.isDoneLoading);
            Assert.Equal("Stand-in video", info.VideoName);
            Assert.Equal("A stand-in video. Second line.", info.Description);
            Assert.Equal("abc123XYZ_0", info.VideoID);
            Assert.Equal("212", info.VideoL);
            Assert.Equal("skValue", info.VideoSK);
            Assert.Equal("tValue", info.VideoT);
            Assert.Equal(1234, info.views);
            Assert.True(info.HDAvailable);
            Assert.Equal("http://img.youtube.com/vi/abc123XYZ_0/1.jpg", info.PictureURLs[0]);
            // With HD available the download URL asks for fmt 22, then appends l, sk and t in that
            // order.
            Assert.Equal("http://youtube.com/get_video?video_id=abc123XYZ_0&fmt=22&l=212&sk=skValue&t=tValue", info.DownloadURL);
        }

        [Fact]
        public void YTInfoAsksForFmt18WithoutHD()
        {
            YouTubeInfo info = Load(Serve(Stub("watch.html").Replace("isHDAvailable = true", "isHDAvailable = false")));
            Assert.False(info.HDAvailable);
            Assert.Contains("&fmt=18&", info.DownloadURL);
            // Without the HD variable and the view-count marker, loading still completes, with HD
            // false and views 0.
            info = Load(Serve(Stub("watch.html").Replace("var isHDAvailable = true;", "").Replace("watch-view-count", "")));
            Assert.True(info.isDoneLoading);
            Assert.False(info.HDAvailable);
            Assert.Equal(0, info.views);
        }

        [Fact]
        public void YTInfoMarksAPageThatCantBeFetchedInvalid()
        {
            // Nothing listens on a fresh free port, so the fetch fails: the page is marked invalid
            // and Load returns without waiting the full ten seconds.
            YouTubeInfo info = Load("http://127.0.0.1:" + FreePort() + "/");
            Assert.False(info.isValid);
            Assert.False(info.isDoneLoading);
        }
    }
}

/*
 * Scrapes YouTube pages over HTTP and builds a video download link from values found in the page
 * text. Functions holds the helpers: inBetween cuts out text between two markers, removeHTML
 * strips tags, HKPV fetches a URL and returns the body, and channelVideoIDS collects video IDs
 * from a channel page. YouTubeInfo.YTInfo stores a URL and starts a thread that runs
 * getInformation, which fetches the page and fills the public fields. Callers learn the outcome
 * only by polling isDoneLoading or isValid, which that worker thread sets.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;

namespace YTDOWNLOADER
{
    public class Functions
    {
        /// <summary>
        /// Splits on start and takes piece 1, then splits that on end and takes piece 0. For
        /// example, start "a", end "c" and "xabcac" give "b". A missing start throws inside the
        /// try, so the result is "". If start appears again before end, the result stops at that
        /// second start.
        /// </summary>
        public string inBetween(string start, string end, string toSearch)
        {
            string returner = "";
            try
            {
                returner = toSearch.Split(new string[] { start }, StringSplitOptions.None)[1].Split(new string[] { end }, StringSplitOptions.None)[0];
            }
            catch
            {
                returner = "";
            }
            return returner;
        }
        public string removeHTML(string toSearch)
        {
            // Tags such as "<b>" are removed, and line breaks become single spaces.
            return new Regex(@"<[^>]*>").Replace(toSearch, "").Replace("\r\n", " ").Replace(Environment.NewLine, " ");
        }
        public string channelVideoIDS(string channel)
        {
            string htmlOfPage = HKPV(channel, "", "", 10, "", "");
            // Only 500 IDs fit, so a 501st ID throws IndexOutOfRangeException.
            string[] videoids = new string[500];
            int curVideoCount = 0;
            // The loop ends because each pass removes at least one "/watch?v=" marker from the
            // page text.
            while (inBetween("/watch?v=", "&feature=channel_page", htmlOfPage) != "")
            {
                string videoID = inBetween("/watch?v=", "&feature=channel_page", htmlOfPage);
                // A /watch?v= link without &feature=channel_page is no channel link: drop its
                // marker and look on.
                if (!htmlOfPage.Contains("/watch?v=" + videoID + "&feature=channel_page"))
                {
                    htmlOfPage = htmlOfPage.Remove(htmlOfPage.IndexOf("/watch?v="), "/watch?v=".Length);
                    continue;
                }
                // Replace removes every copy of this link, so an ID linked several times is stored
                // once.
                htmlOfPage = htmlOfPage.Replace("/watch?v=" + videoID + "&feature=channel_page", "");
                videoids[curVideoCount] = videoID;
                curVideoCount++;
            }
            // Joins only the filled slots, e.g. "a1,b2". A page with no matches gives "".
            return String.Join(",", videoids, 0, curVideoCount);
        }
        /// <summary>
        /// A POST with a form-encoded body is sent only when PDATA is set and GDATA is empty;
        /// otherwise the request is a GET. INTERVAL is in seconds, so 10 gives a 10000 ms timeout.
        /// Network and HTTP errors are not caught here.
        /// </summary>
        public string HKPV(string URL, string PDATA, string GDATA, int INTERVAL, string REFERRER, string PROXY)
        {
            string returner = "";
            HttpWebRequest Request;
            Request = (HttpWebRequest)WebRequest.Create(URL);
            Request.KeepAlive = true;
            if (REFERRER != "")
            {
                Request.Referer = REFERRER;
            }
            if (PROXY != "")
            {
                Request.Proxy = new WebProxy(PROXY);
            }
            Request.AllowAutoRedirect = true;
            Request.Timeout = (INTERVAL * 1000);
            if (PDATA != "" && GDATA == "")
            {
                Request.Method = "POST";
                Request.ContentType = "application/x-www-form-urlencoded";
                byte[] formBytes = Encoding.ASCII.GetBytes(PDATA);
                Request.ContentLength = formBytes.Length;
                Stream requestStream = Request.GetRequestStream();
                requestStream.Write(formBytes, 0, formBytes.Length);
                requestStream.Close();
            }
            using (HttpWebResponse Response = (HttpWebResponse)Request.GetResponse())
            {
                using (StreamReader reader = new StreamReader(Response.GetResponseStream()))
                {
                    returner = reader.ReadToEnd();
                }
            }
            return returner;
        }
    }
    public class YouTubeInfo
    {
        public Functions functions = new Functions();
        public string URL = "";
        public string Description = "";
        public string[] PictureURLs = { "", "", "" };
        public string swfArgs = "";
        public string VideoID = "";
        public string VideoL = "";
        public string VideoT = "";
        public string VideoSK = "";
        public string VideoName = "";
        public bool isValid = true;
        public bool isDoneLoading = false;
        public string DownloadURL = "";
        public int views = 0;
        public bool HDAvailable = false;

        /// <summary>
        /// Returns at once; the started thread fills the fields later.
        /// </summary>
        public void YTInfo(string VideoURL)
        {
            URL = VideoURL;
            Thread newCheckingThread;
            newCheckingThread = new Thread(new ThreadStart(getInformation));
            newCheckingThread.Start();
        }
        /// <summary>
        /// If the fetch throws or returns an empty page, isValid becomes false and isDoneLoading
        /// stays false.
        /// </summary>
        public void getInformation()
        {
            string htmlOfPage = "";
            try
            {
                htmlOfPage = functions.HKPV(URL, "", "", 10, "", "");
            }
            catch
            {
                htmlOfPage = "";
            }
            if (htmlOfPage != "")
            {
                swfArgs = functions.inBetween("var swfArgs = {", "};", htmlOfPage);
                Description = functions.removeHTML(functions.inBetween("class=\"description\">", "</span>", htmlOfPage)).Replace("\t", " ").Replace("\n", " ");
                // These four values are read from swfArgs, not from the whole page, so they are
                // all "" when swfArgs was not found.
                VideoID = functions.inBetween("\"video_id\": \"", "\",", swfArgs);
                VideoL = functions.inBetween("\"l\": ", ",", swfArgs);
                VideoSK = functions.inBetween("\"sk\": \"", "\",", swfArgs);
                VideoT = functions.inBetween("\"t\": \"", "\",", swfArgs);
                // A missing or unreadable HD flag or view count gives false or 0.
                bool.TryParse(functions.inBetween("var isHDAvailable = ", ";", htmlOfPage), out HDAvailable);
                int.TryParse(functions.inBetween("<span id=\"watch-view-count\">", "</span>", htmlOfPage).Replace(",", ""), out views);
                VideoName = functions.inBetween("<title>YouTube - ", "</title>", htmlOfPage);
                PictureURLs = new string[] { "http://img.youtube.com/vi/" + VideoID + "/1.jpg", "http://img.youtube.com/vi/" + VideoID + "/2.jpg", "http://img.youtube.com/vi/" + VideoID + "/3.jpg" };
                // The HD flag selects which fmt value goes into the download link.
                if (HDAvailable)
                {
                    DownloadURL = "http://youtube.com/get_video?video_id=" + VideoID + "&fmt=22&l=" + VideoL + "&sk=" + VideoSK + "&t=" + VideoT;
                }
                else
                {
                    DownloadURL = "http://youtube.com/get_video?video_id=" + VideoID + "&fmt=18&l=" + VideoL + "&sk=" + VideoSK + "&t=" + VideoT;
                }
                // Set after every field is written, so a caller that sees true can read all of
                // them.
                isDoneLoading = true;
            }
            else
            {
                isValid = false;
            }
        }
    }
}

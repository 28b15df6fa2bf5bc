/*
 * Loads one watch page with YouTubeInfo and polls every 100 ms until it reports done or invalid.
 * It then prints the parsed fields or an error line, and with a second argument also prints that
 * channel's video IDs from Functions.
 */
using System;
using System.Threading;

namespace YTDOWNLOADER
{
    // Prints what YouTubeInfo reads from a watch page, then the video IDs of a channel page.
    // Usage: Example WATCH_PAGE_URL [CHANNEL_PAGE_URL]
    class Program
    {
        static void Main(string[] args)
        {
            YouTubeInfo info = new YouTubeInfo();
            // args[0] is required; run with no arguments, this indexing throws
            // IndexOutOfRangeException.
            info.YTInfo(args[0]);
            // There is no time limit: the wait ends only when loading finishes or isValid turns
            // false.
            while (!info.isDoneLoading && info.isValid)
            {
                Thread.Sleep(100);
            }
            if (info.isDoneLoading)
            {
                Console.WriteLine("Title: " + info.VideoName);
                Console.WriteLine("Views: " + info.views);
                Console.WriteLine("Description: " + info.Description);
                Console.WriteLine("Video ID: " + info.VideoID);
                Console.WriteLine("HD: " + info.HDAvailable);
                Console.WriteLine("Pictures: " + String.Join(" ", info.PictureURLs));
                Console.WriteLine("Download: " + info.DownloadURL);
            }
            else
            {
                Console.WriteLine("The page could not be loaded: " + args[0]);
            }
            if (args.Length > 1)
            {
                Console.WriteLine("Channel videos: " + new Functions().channelVideoIDS(args[1]));
            }
        }
    }
}

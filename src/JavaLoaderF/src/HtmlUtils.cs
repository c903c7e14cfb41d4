/*
 * Wraps WebClient so every download is registered in the shared clients set together with its
 * progress, which Logic polls under a lock to compute speed and wait for completion. CreateClient
 * builds each client with caching off and the progress handler attached. GetBytes and
 * DownloadFileSync block, while DownloadFile returns at once and disposes its client on
 * completion. No code here removes clients from the set, so finished ones keep counting at 100%.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using JavaLoaderF.src;

namespace JavaLoaderF.src
{
    class ZWebClient : WebClient
    {
        /// <summary>
        /// Total expected size from progress events, or the length of the result after
        /// DownloadData; it is not the number of bytes received so far.
        /// </summary>
        public long bytesAmount;
        public double percents;
        public Uri uri;
        public ZWebClient(string path)
        {
            uri = new Uri(path);
        }

        public void DownloadFileAsync(string to)
        {
            DownloadFileAsync(uri, to);
        }

        public void DownloadFileSync(string to)
        {
            DownloadFile(uri, to);
        }

        public byte[] DownloadData()
        {
            byte[] res = DownloadData(uri);
            // Completion is recorded here so this client counts as finished in Logic's waits.
            percents = 100.0;
            bytesAmount = res.LongLength;
            Logic.PrintMessage("End download: " + uri?.ToString());
            return res;
        }

        public static void HandleDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            ZWebClient wc = (ZWebClient)sender;
            // ProgressPercentage is a whole number from 0 to 100, so only a finished download
            // equals 100.0 in Logic's checks.
            wc.percents = e.ProgressPercentage;
            wc.bytesAmount = e.TotalBytesToReceive;
            if (e.ProgressPercentage == 100)
            {
                Logic.PrintMessage("End download: " + wc.uri?.ToString());
            }
        }
    }
}

namespace JavaLoaderF
{
    static class HtmlUtils
    {
        public static HashSet<ZWebClient> clients= new HashSet<ZWebClient>();

        public static byte[] GetBytes(string uri)
        {
            using (ZWebClient client = CreateClient(uri))
            {
                return client.DownloadData();
            }
        }

        public static void DownloadFileSync(string uri, string destination)
        {
            Logic.PrintMessage("Start loading: " + uri);
            using (ZWebClient client = CreateClient(uri))
            {
                client.DownloadFileSync(destination);
            }
        }

        public static void DownloadFile(string uri, string destination)
        {
            Logic.PrintMessage("Start loading: " + uri);
            ZWebClient client = CreateClient(uri);
            // Disposal happens on completion; the client stays in clients with its last progress.
            client.DownloadFileCompleted += (object sender, System.ComponentModel.AsyncCompletedEventArgs e) => client.Dispose();
            client.DownloadFileAsync(destination);
        }

        public static ZWebClient CreateClient(string uri)
        {
            var client = new ZWebClient(uri)
            {
                CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore)
            };
            // Locked because Logic's loops enumerate the set from other code paths at the same
            // time.
            lock (clients) {
                clients.Add(client);
            }
            client.DownloadProgressChanged += ZWebClient.HandleDownloadProgress;
            return client;
        }

        public static HashSet<string> GetLinks(string url)
        {
            //Делаем запрос к сайту и тянем весь исходный код страницы
            HashSet<string> ret = new HashSet<string>();
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            string source;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                source = sr.ReadToEnd();
                // Group 0 is the whole tag, and splitting it on quotes puts the href value at
                // index 1; <a href="jre/">x</a> gives jre/.
                Regex link = new Regex("<a href=\".*?\">(?<name>.*?)</a>");
                MatchCollection matches = link.Matches(source);
                if (matches.Count > 0)
                {
                    foreach (Match m in matches)
                    {
                        if (m.Success)
                        {
                            string[] splited = m.Groups[0].ToString().Split('\"');
                            ret.Add(splited[1]);
                        }
                    }
                }
            }
            return ret;
        }


    }
}

using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
namespace bgm.Common 
{
    public abstract class BGMProtocol
    {
        public readonly string QueryUrl = "http://downloads.example/bgm/bgmquery.php";

        public abstract bool SetProcess(int processID);
        public abstract bool SetMusicTitle(string title);
        public abstract string GetLyricNow(ref String transLyric, ref double max,ref double now);

        public abstract event EventHandler<DefaultVersionArgs> DefaultVersionHanlder;

        public abstract int ProcessId { get; }

        /// <summary>
        /// Returns an empty string on any failure, including a timeout, so callers cannot tell an
        /// error from an empty response. The timeout is in milliseconds.
        /// </summary>
        public static string HttpGetConnectToServer(string serverUrl, string cookie = "", int timeout = 15000)
        {
            try
            {
                HttpWebRequest httpWebRequest = WebRequest.Create(serverUrl) as HttpWebRequest;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "GET";
                httpWebRequest.Timeout = timeout;
                if (!String.IsNullOrEmpty(cookie))
                {
                    httpWebRequest.Headers.Add("cookie", cookie);
                }

                // Caching is turned off so that each poll gets fresh data from the server.
                httpWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                // Expect100Continue is disabled, so requests are sent without waiting for a
                // 100-continue reply.
                httpWebRequest.ServicePoint.Expect100Continue = false;

                HttpWebResponse httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8);
                String json = streamReader.ReadToEnd();
                httpWebResponse.Close();
                streamReader.Close();
                return json;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }

    /// <summary>
    /// Carries a player type and a download link. MusicCore ignores the event when either one is
    /// empty.
    /// </summary>
    public class DefaultVersionArgs
    {
        public DefaultVersionArgs(string musicType, string downloadLink)
        {
            MusicType = musicType;
            DownloadLink = downloadLink;
        }

        public string MusicType { get; }
        public string DownloadLink { get; }
    }
}

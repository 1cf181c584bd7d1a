using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;

namespace BGMHelper
{
    /// <summary>
    /// MusicProvider reuses one instance per player kind and calls SetProcess and SetMusicTitle
    /// every poll before GetLyricNow.
    /// </summary>
    public abstract class BGMProtocol
    {
        protected Tools tools = Tools.Instance();
        public readonly string QueryUrl = "http://query.example/bgm/bgmquery.php";

        public BGMProtocol()
        {
            // Makes legacy code pages available through Encoding.GetEncoding on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public abstract bool SetProcess(int processID);

        public abstract bool SetMusicTitle(string title);

        public abstract string GetLyricNow(ref string transLyric, ref double max, ref double now, ref string downloadLink);

        public abstract int ProcessId { get; }

        //http请求
        public static string HttpGetConnectToServer(string serverUrl, string cookie = "", int timeout = 15000)
        {
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(serverUrl) as HttpWebRequest;
                webRequest.ContentType = "application/json";
                webRequest.Method = "GET";
                webRequest.Timeout = timeout;
                if (!String.IsNullOrEmpty(cookie))
                {
                    webRequest.Headers.Add("cookie", cookie);
                }
                // Caching is disabled so every poll reaches the server.
                webRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                webRequest.ServicePoint.Expect100Continue = false;
                HttpWebResponse response = webRequest.GetResponse() as HttpWebResponse;

                StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);//防止中文乱码
                string resultr = sr.ReadToEnd();
                response.Close();
                sr.Close();

                return resultr;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

    }
}

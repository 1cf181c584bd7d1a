/*
 * QueryUrl is read once from BGM_QUERY_URL, falling back to a built-in address when the variable
 * is empty. HttpGet performs a blocking GET.
 */
using System;
using System.Net.Http;

namespace BGMHelper
{
    public class ToolsHelper
    {
        public static readonly string QueryUrl = String.IsNullOrEmpty(Environment.GetEnvironmentVariable("BGM_QUERY_URL")) ? "http://down.sample-host.example/bgm/bgmquery.php" : Environment.GetEnvironmentVariable("BGM_QUERY_URL");
        /// <summary>
        /// Blocks on .Result and returns the body only for a success status. Any other status or
        /// exception yields an empty string, which a JSON parser rejects.
        /// </summary>
        public static string HttpGet(string url)
        {
            string resmsg = "";
            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = client.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    resmsg = response.Content.ReadAsStringAsync().Result;
                }
                else
                {
                    Console.WriteLine(string.Format("StatusCode：{0}", response.StatusCode));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("HttpGet Exception：" + e.Message);
            }
            return resmsg;
        }
    }
}

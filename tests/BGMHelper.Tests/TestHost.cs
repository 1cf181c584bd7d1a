// Test helpers shared by tests/BGMHelper.Tests and tests/bgm-helper.Tests: a loopback stand-in for
// the lyric service, and a run of a built helper under a parent process that the test ends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Xunit;

// The tests share the environment (BGM_QUERY_URL, XDG_DATA_HOME) and the Tools singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BGMHelper.Tests
{
    /// <summary>
    /// Answers a GET on http://127.0.0.1:(free port)/ with the body set for its action ("" when none
    /// is) and keeps the last query; BGM_QUERY_URL points at it while it lives.
    /// </summary>
    public sealed class LyricServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentDictionary<string, string> Bodies = new ConcurrentDictionary<string, string>();
        public volatile NameValueCollection Last = new NameValueCollection();

        public LyricServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            Environment.SetEnvironmentVariable("BGM_QUERY_URL", url);
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var context = await listener.GetContextAsync();
                        Last = HttpUtility.ParseQueryString(context.Request.Url.Query);
                        byte[] body = Encoding.UTF8.GetBytes(Bodies.GetValueOrDefault(Last["action"] ?? "", ""));
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // the listener was closed
                }
            });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BGM_QUERY_URL", null);
            listener.Close();
        }
    }

    public static class HelperRun
    {
        /// <summary>
        /// Runs `dotnet dll --parent-process-id=(pid of a sleep)`, ends the sleep once the helper
        /// runs, and asserts that the helper ends by itself soon after; returns its console output.
        /// </summary>
        public static string EndsAfterParent(string dll, string workDir)
        {
            using var parent = Process.Start("sleep", "60");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --parent-process-id={parent.Id}")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
            };
            using var helper = Process.Start(start);
            Thread.Sleep(2500);
            Assert.False(helper.HasExited);
            parent.Kill();
            parent.WaitForExit();
            bool ended = helper.WaitForExit(10000);
            if (!ended)
            {
                helper.Kill();
            }
            Assert.True(ended);
            return helper.StandardOutput.ReadToEnd();
        }
    }
}

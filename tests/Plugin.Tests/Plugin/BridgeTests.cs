/*
 * Runs a loopback server with a WebSocket endpoint at /plugin and an HTTP endpoint at /api/bridge.
 * The first test points BrowserSourceSettingProvider at that port through the server-port
 * argument. It then checks the commands it sends, the video size it takes from the reply, the
 * source list it raises from the register list, and the list it reads over HTTP. The other tests
 * give BridgeMessageHelper JSON that has no usable command, or a command with no data.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Plugin.Abstract.Services;
using Plugin.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class BridgeTests
    {
        [Fact]
        public async Task BrowserSourceProviderFollowsTheBridge()
        {
            var sent = new ConcurrentQueue<JObject>();
            await using var server = new Loopback(app =>
            {
                // The server script: take the client's first message, answer with "who", take the
                // next message, then send the video info and the register list. It drains until
                // the client closes, so the socket stays open until the provider stops.
                app.Map("/plugin", async (HttpContext ctx) =>
                {
                    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                    sent.Enqueue(JObject.Parse(await Loopback.Receive(ws)));
                    await Loopback.Send(ws, """{"cmd":"who","data":{"plugin_id":"app1","role":"plugin_console","client_id":"c1"}}""");
                    sent.Enqueue(JObject.Parse(await Loopback.Receive(ws)));
                    await Loopback.Send(ws, """{"cmd":"get_obs_video_info_resp","data":{"result":{"base_width":1920,"base_height":1080}}}""");
                    // The list holds one plugin_source (s1) and the console's own entry (c1); the
                    // test expects only s1 to reach SourceListChanged.
                    await Loopback.Send(ws, """{"cmd":"register_list","data":[{"plugin_id":"app1","role":"plugin_source","client_id":"c2","source_id":"s1"},{"plugin_id":"app1","role":"plugin_console","client_id":"c1"}]}""");
                    while (await Loopback.Receive(ws) != null) { }
                });
                // The HTTP list carries a different source (s2), so GetSourceList returning s2
                // shows it reads this endpoint rather than the socket's list.
                app.MapGet("/api/bridge", () => Results.Text("""{"data":[{"plugin_id":"app1","role":"plugin_source","client_id":"c3","source_id":"s2"}]}"""));
            });
            var fakes = new Fakes();
            var lists = new BlockingCollection<IEnumerable<ISourceRegister>>();
            var provider = new BrowserSourceSettingProvider(fakes, fakes, Fakes.Args(server.Port), fakes, fakes);
            provider.SourceListChanged += (s, list) => lists.Add(list);
            var video = (IVideoInfoProvider)provider;

            Assert.True(provider.WaitReady(TimeSpan.FromSeconds(10)));
            Assert.True(video.WaitReady(TimeSpan.FromSeconds(10)));
            Assert.True(lists.TryTake(out var sources, 10000));
            Assert.Equal("s1", Assert.Single(sources).SourceId);
            // Registration must come first, then the video info request, and the registration
            // carries the app id as plugin_id.
            Assert.Equal(new[] { "regist", "get_obs_vide_info" }, sent.Select(t => (string)t["cmd"]));
            Assert.Equal("app1", (string)sent.First()["plugin_id"]);
            // The reply gives only the base size; the test expects the output size to be 800 by
            // 600 regardless.
            Assert.Equal((1920, 1080, 800, 600), (video.VideoSetting.BaseWidth, video.VideoSetting.BaseHeight, video.VideoSetting.OutputWidth, video.VideoSetting.OutputHeight));
            Assert.Equal("s2", Assert.Single(provider.GetSourceList()).SourceId);
            await provider.StopAsync(CancellationToken.None);
        }

        /// <summary>
        /// Each input lacks a string cmd: text that is not JSON, a JSON array, an object without
        /// cmd, and cmd given as an object.
        /// </summary>
        [Theory]
        [InlineData("not json")]
        [InlineData("[1,2]")]
        [InlineData("""{"data":{}}""")]
        [InlineData("""{"cmd":{"a":1}}""")]
        public void MessagesWithoutCommandAreNoPackage(string json)
        {
            Assert.False(BridgeMessageHelper.TryGetPackage(json, out _));
        }

        [Fact]
        public void RegisterListWithoutDataIsEmpty()
        {
            // A package with a command and no data still parses, and converting its missing data
            // gives an empty list rather than failing.
            Assert.True(BridgeMessageHelper.TryGetPackage("""{"cmd":"register_list"}""", out var package));
            Assert.Empty(BridgeMessageHelper.ConvertToRegistList(package));
        }
    }
}

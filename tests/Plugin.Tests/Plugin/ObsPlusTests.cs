/*
 * Drives ObsPlusUserService through a loopback WebSocket at /shop. The client sends a login
 * request and the server answers with a login response. On the test's signal the server then sends
 * a logout response. The test checks the user the service holds before and after, and that the
 * Logout event fires.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Plugin.Services;
using Plugin.Services.Login;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class ObsPlusTests
    {
        [Fact]
        public async Task LoginAndLogoutRepliesSetTheUser()
        {
            // The semaphore holds back the logout reply until the test has checked the logged-in
            // user, so both states can be seen in turn.
            var logoutNow = new SemaphoreSlim(0);
            JObject request = null;
            await using var server = new Loopback(app => app.Map("/shop", async (HttpContext ctx) =>
            {
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                request = JObject.Parse(await Loopback.Receive(ws));
                await Loopback.Send(ws, """{"command":"plugin_login_response","data":{"pluginId":"app1","accessToken":"tok","userId":"u1","nickName":"Nick","faceUrl":"f.png","phoneNumber":"138"}}""");
                await logoutNow.WaitAsync(TimeSpan.FromSeconds(10));
                await Loopback.Send(ws, """{"command":"plugin_logout_response","data":{"pluginId":"app1"}}""");
                // Draining until the client closes keeps the socket open until StopAsync runs.
                while (await Loopback.Receive(ws) != null) { }
            }));
            var fakes = new Fakes();
            // The message handlers go to the socket client provider, and the user service is built
            // only on that provider.
            var handlers = new ObsPlusMessageHandler[] { new ObsLoginMessageHandler(fakes, null, fakes), new ObsLogoutHandler(fakes, null, fakes) };
            var provider = new ObsPlusSocketClientProvider(fakes, Fakes.Args(server.Port), fakes, handlers);
            var userService = new ObsPlusUserService(fakes, provider);
            var logout = new ManualResetEventSlim();
            userService.Logout += (s, e) => logout.Set();

            Assert.True(userService.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("plugin_login_request", (string)request["command"]);
            Assert.Equal("app1", (string)request["data"]["pluginId"]);
            Assert.True(userService.IsLogin);
            Assert.Equal(("u1", "Nick", "tok", "138"), (userService.User.Id, userService.User.Name, userService.User.Token, userService.User.PhoneNumber));

            logoutNow.Release();
            Assert.True(logout.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(userService.IsLogin);
            // Logout must clear the provider's own user as well as the service's.
            Assert.Null(((Plugin.Abstract.Services.IObsPlusUserProvider)provider).User);
            await provider.StopAsync(CancellationToken.None);
        }
    }
}

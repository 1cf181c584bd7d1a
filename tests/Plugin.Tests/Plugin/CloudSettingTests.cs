/*
 * Tests DefaultTemplateSettingService with its provider reading from a loopback HTTP endpoint.
 * With a signed-in user it loads with a bearer GET and saves an applied setting with a POST. It
 * falls back to empty defaults after sign-out, or when the reply reports failure. SignedIn serves
 * as both the user service and the user, so one object drives the whole login state.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using Plugin.Services.Template;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Plugin.Tests.PluginServices
{
    public class CloudSettingTests
    {
        /// <summary>
        /// User returns this object only while IsLogin holds. SignOut clears IsLogin before raising
        /// Logout, so handlers already see no user. Token "tok" is what the Authorization header
        /// must carry.
        /// </summary>
        private sealed class SignedIn : IUserService, IUser
        {
            public bool IsLogin { get; set; } = true;
            public IUser User => IsLogin ? this : null;
            public bool IsReady => true;
            public event Action<IUser> UserChanged;
            public event EventHandler Login;
            public event EventHandler Logout;
            public void SignOut() { IsLogin = false; Logout?.Invoke(this, EventArgs.Empty); }
            public void RefreshToken(IUser user) { }
            public bool Wait(TimeSpan? timeout = null) => true;
            public void RequestLogin() { }
            public void RequestLogout() { }
            public IUserServiceProvider UserServiceProvider => null;
            public string Id => "u1";
            public string Name => "Nick";
            public string PhoneNumber => "";
            public string Avatar => "";
            public string Token => "tok";
            string IUser.RefreshToken => null;
            public int Expire => 1;
        }

        /// <summary>
        /// The endpoint URL goes in under api:default_template_setting_url. The same user object
        /// goes to both the service and the provider, so a sign-out reaches both.
        /// </summary>
        private static DefaultTemplateSettingService Service(string url, SignedIn user)
        {
            var fakes = new Fakes();
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { "api:default_template_setting_url", url } }).Build();
            return new DefaultTemplateSettingService(fakes, user, new DefaultTemplateSettingProvider(fakes, fakes, user, configuration));
        }

        [Fact]
        public async Task DefaultTemplateIsTheUsersAndTheDefaultsAfterLogout()
        {
            var requests = new BlockingCollection<(string method, string auth, string body)>();
            // Every request to /setting, GET or POST, is recorded with its method, Authorization
            // header and body, and gets the same success reply with template t1.
            await using var server = new Loopback(app => app.Map("/setting", async (HttpContext ctx) =>
            {
                requests.Add((ctx.Request.Method, ctx.Request.Headers.Authorization.ToString(), await new StreamReader(ctx.Request.Body).ReadToEndAsync()));
                return Results.Text("""{"success":true,"data":{"TemplateId":"t1","Size":{"Width":300,"Height":200},"Opacity":0.5}}""");
            }));
            var user = new SignedIn();
            ITemplateSettingService service = Service(server.Url + "/setting", user);

            Assert.True(service.WaitReady(TimeSpan.FromSeconds(10)));
            var setting = service.GetTemplateSetting();
            Assert.Equal(("t1", 300, 0.5), (setting.TemplateId, setting.Size.Width, setting.Opacity));
            // The first recorded request is the load, made with GET and "Bearer tok".
            var load = requests.Take();
            Assert.Equal(("GET", "Bearer tok"), (load.method, load.auth));

            // Apply is expected to send a POST with the same bearer token, and its JSON body must
            // carry the new TemplateId t2.
            service.Apply(new DefaultTemplateSetting("t2", new Size(10, 20), 1));
            Assert.True(requests.TryTake(out var save, 10000));
            Assert.Equal(("POST", "Bearer tok"), (save.method, save.auth));
            Assert.Equal("t2", (string)JObject.Parse(save.body)["TemplateId"]);

            var changed = false;
            // The handler is attached before SignOut, and the check follows SignOut with no wait.
            // So the change must be raised while the Logout event runs.
            service.SourceChanged += () => changed = true;
            user.SignOut();
            setting = service.GetTemplateSetting();
            Assert.True(changed);
            // After logout the setting is the default: no template id, no size and opacity 0.
            Assert.Equal((null, null, 0.0), (setting.TemplateId, setting.Size, setting.Opacity));
        }

        [Fact]
        public async Task FailedReplyGivesTheDefaults()
        {
            // A reply with success false and null data must still let the service become ready,
            // with no template id.
            await using var server = new Loopback(app => app.MapGet("/setting", () =>
                Results.Text("""{"success":false,"errors":[{"description":"no"}],"data":null}""")));
            ITemplateSettingService service = Service(server.Url + "/setting", new SignedIn());

            Assert.True(service.WaitReady(TimeSpan.FromSeconds(10)));
            Assert.Null(service.GetTemplateSetting().TemplateId);
        }
    }
}

/*
 * Fronts one chosen IUserServiceProvider and forwards its state, its login requests and its events
 * to callers of IUserService. The provider is picked once in the constructor and never changed.
 * Login and Logout are passed on with the provider's original sender, and UserChanged is passed on
 * with the new user.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Abstract.Setting;
using Plugin.Html;
using Plugin.Services.DTO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Plugin.Services.Login
{
    [Inject(LifetimeType.Singleton)]

    internal class UserService : IUserService
    {
        private readonly ILogger logger;
        private IUserServiceProvider userServiceProvider;
        /// <summary>
        /// A command-line switch whose value must parse as a bool; true selects the OBS provider.
        /// </summary>
        private readonly string isObsPluginParameter = "--obsplus-plugin";
        public UserService(
            ILoggerProvider loggerProvider
            , IAppCommandLineArgs args
            , IEnumerable<IUserServiceProvider> userServiceProviders)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            // A Douyin provider, if one is registered, is taken ahead of all others, and the
            // constructor returns at once.
            userServiceProvider = userServiceProviders.FirstOrDefault(t => t is IDouyinUserService);
            if (userServiceProvider != null)
                return;
            userServiceProvider = userServiceProviders.FirstOrDefault(t => t is IShopUserService);
            // For example, "--obsplus-plugin true" switches to the OBS provider, and bool.TryParse
            // ignores case; "false", or a value that does not parse, keeps the shop provider.
            if (args.TryGetValue(isObsPluginParameter, out var val) 
                && bool.TryParse(val, out var isObsPlugin) && isObsPlugin)
            {
                // If no OBS provider is registered, this sets null and the fallback below takes
                // the first provider.
                userServiceProvider = userServiceProviders.FirstOrDefault(t => t is IObsUserService);
            }
            if (userServiceProvider == null)
            {
                // Falls back to the first registered provider; with none registered, the
                // subscriptions below throw NullReferenceException.
                userServiceProvider = userServiceProviders.FirstOrDefault();
            }   
            userServiceProvider.Login += OnUserLogin;
            userServiceProvider.Logout += OnUserLogout;
            userServiceProvider.UserChanged += OnUserChanged;
        }

        private void OnUserChanged(IUser user)
        {
            UserChanged?.Invoke(user);
        }

        private void OnUserLogout(object sender, EventArgs e)
        {
            Logout?.Invoke(sender, e);
        }

        private void OnUserLogin(object sender, EventArgs e)
        {
            Login?.Invoke(sender, e);
        }

        public bool IsLogin => User != null && User.Expire > 0;

        public IUser User => userServiceProvider.User;
        public event Action<IUser> UserChanged;
        public IUserServiceProvider UserServiceProvider => userServiceProvider;

        public event EventHandler Login;

        public event EventHandler Logout;

        public bool IsReady => userServiceProvider.IsReady;
        public void RefreshToken(IUser user)
        {
            userServiceProvider?.RefreshToken(user);
        }

        public bool Wait(TimeSpan? timeout = null)
        {
            // Wait is reached through the IUserServiceAbstarct interface, so the provider must
            // implement it or the cast throws InvalidCastException.
            return ((IUserServiceAbstarct)userServiceProvider).Wait(timeout);
        }


        public void RequestLogin()
        {
            userServiceProvider.RequestLogin();
        }

        public void RequestLogout()
        {
            userServiceProvider.RequestLogout();
        }
    }
}

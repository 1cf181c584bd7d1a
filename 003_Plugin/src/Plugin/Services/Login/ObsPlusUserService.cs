/*
 * Mirrors the user held by an IObsPlusUserProvider. On each provider login it stores a copy of the
 * provider's user and sets the ready event; on logout it clears the copy, resets the event and
 * raises Logout. Login and UserChanged are raised only when the user Id changes, so a repeated
 * login of the same user refreshes the copy silently. Callers can block in Wait until a user is
 * present.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Abstract.Setting;
using Plugin.Html;
using Plugin.Services.DTO;
using System;
using System.Net.Http;
using System.Threading;

namespace Plugin.Services.Login
{
    [Inject(LifetimeType.Singleton)]
    internal class ObsPlusUserService : IObsUserService
    {
        private readonly ILogger logger;
        private readonly IObsPlusUserProvider obsPlusUserProvider;
        private DTO.User user;
        private ManualResetEvent readyEvent = new ManualResetEvent(false);
        public ObsPlusUserService(
            ILoggerProvider loggerProvider
            ,IObsPlusUserProvider obsPlusUserProvider)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            this.obsPlusUserProvider = obsPlusUserProvider;
            this.obsPlusUserProvider.Login += ObsPlusUserProvider_Login;
            this.obsPlusUserProvider.Logout += ObsPlusUserProvider_Logout;
            // A user already present at construction counts as ready, and Login is not raised for
            // it.
            if (this.obsPlusUserProvider.User != null)
            {
                user = DTO.User.Create(this.obsPlusUserProvider.User);
                readyEvent.Set();
            }
        }

        private void ObsPlusUserProvider_Logout(object sender, EventArgs e)
        {
            LogoutUser();
        }

        private void ObsPlusUserProvider_Login(object sender, EventArgs e)
        {
            // The old Id is read before the copy is replaced so the two can be compared; the same
            // Id, or null before and after, returns early.
            var userId = User?.Id;
            this.user = DTO.User.Create(obsPlusUserProvider.User);
            readyEvent.Set();
            var newUserId = User?.Id;
            if (userId == newUserId)
                return;


            Login?.Invoke(this, EventArgs.Empty);
            UserChanged?.Invoke(User);
        }
        void LogoutUser()
        {
            logger.Debug($"LogoutUser");
            // The event is reset before the user is cleared and events are raised, so Wait blocks
            // again for Logout listeners.
            readyEvent.Reset();
            this.user = null;
            Logout?.Invoke(this, EventArgs.Empty);
            UserChanged?.Invoke(User);
        }
        /// <summary>
        /// Logged in means a user is held and its Expire is above zero.
        /// </summary>
        public bool IsLogin => User != null && User.Expire > 0;

        public IUser User => user;
        public event Action<IUser> UserChanged;

        public event EventHandler Login;

        public event EventHandler Logout;

        /// <summary>
        /// A zero timeout reports readiness without blocking.
        /// </summary>
        public bool IsReady => readyEvent.WaitOne(0);

        public void RefreshToken(IUser user)
        {
            if (IsLogin)
            {
                return;
            }

            this.user?.Update(user);
            UserChanged?.Invoke(User);
        }

        public bool Wait(TimeSpan? timeout = null)
        {
            if (timeout.HasValue)
            {
                return readyEvent.WaitOne(timeout.Value);
            }
            // With no timeout, this waits with no limit until a login sets the event.
            return readyEvent.WaitOne();
        }

        public void RequestLogin()
        {
            obsPlusUserProvider.RequstLogin();
        }

        public void RequestLogout()
        {
        }
    }
}

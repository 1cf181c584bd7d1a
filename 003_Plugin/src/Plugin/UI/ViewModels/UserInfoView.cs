/*
 * View model for the user-info window. At construction it copies the user service's current user
 * and login state, and it keeps them current through the UserChanged event, running each update on
 * the UI thread. When it starts, it waits on a worker thread for the user service and, if the user
 * is still logged out, runs the login command on the UI thread. User is a bindable copy of IUser
 * whose Update overwrites every field, or blanks them all when given null.
 */
using Calabash.UI;
using Calabash.UI.Common;
using Plugin.Abstract.Setting;
using Plugin.Abstract.ViewModels;
using Plugin.Abstract.Services;
using Plugin.UI.Pages;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Calabash.Common;
using Plugin.UI.Commands;
using System.Threading.Tasks;
using Plugin.Abstract;

namespace Plugin.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency,Key = "plugin.window.UserInfo",ServiceType =typeof(IViewModel))]
    class UserInfoView : ViewModel, IUserInfoView
    {
        private readonly ILogger logger;
        private readonly IMessageBoxHelper messageBoxHelper;
        private readonly IUserService userService;
        private User user;
        private bool isLogin;

        public UserInfoView(ILoggerProvider loggerProvider,IMessageBoxHelper messageBoxHelper,IUserService userService) 
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            this.messageBoxHelper = messageBoxHelper;
            this.userService = userService;
            // Create returns null when the service has no user; OnUserChanged then creates an
            // empty User.
            this.user = Plugin.UI.ViewModels.User.Create(this.userService.User);
            this.isLogin = this.userService.IsLogin;
            // The handler is attached before Init starts its background wait.
            this.userService.UserChanged += OnUserChanged;
            Init();
        }

        private void Init() 
        {
            Task.Run(() =>
            {
                // The wait happens on a worker thread. Only the login command runs on the UI
                // thread, and it does not run at all when Application.Current is null.
                this.userService.Wait();
                if (!this.userService.IsLogin) 
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        AppCommands.Login.Execute(null,null);
                    });
                }
            });

        }

        private void OnUserChanged(IUser user)
        {
            // Invoke runs the update synchronously on the UI thread before the handler returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (this.user == null)
                {
                    this.user = new User();
                }
                // The same User instance is updated in place, and a null user blanks its fields.
                // IsLogin is read again from the service rather than derived from the user.
                this.user.Update(user);
                isLogin = this.userService.IsLogin;
                this.TriggerPropertyChanged(nameof(User));
                this.TriggerPropertyChanged(nameof(IsLogin));
            });
        }

        [Obfuscation(Exclude = true)]
        public bool IsLogin 
        {
            get { return isLogin; }
        }
        [Obfuscation(Exclude = true)]
        public IUser User 
        { 
            get { return user; } 
        }
    }

    /// <summary>
    /// Bindable copy of IUser. Name, PhoneNumber and Avatar raise change notifications on every
    /// set, while Id, Token, Expire and RefreshToken are plain properties that never notify.
    /// </summary>
    public class User:ViewModel,IUser
    {
        private string name;
        private string avatar;
        private string phoneNumber;

        public User(string userId, string userName, string phoneNumber, string avatar, string token, string freshToken, int expire)
        {
            this.phoneNumber = phoneNumber;
            this.name = userName;
            this.avatar = avatar;
            this.Id = userId;
            this.Token = token;
            this.RefreshToken = freshToken;
            this.Expire = expire;
        }
        /// <summary>
        /// Used by UserInfoView when no user existed at construction; every field starts as null or
        /// 0.
        /// </summary>
        public User() 
        {

        }
        [Obfuscation(Exclude = true)]
        public string Name 
        {
            get { return name; }
            set 
            {
                this.name = value;
                this.TriggerPropertyChanged(nameof(Name));
            }
        }

        [Obfuscation(Exclude = true)]
        public string PhoneNumber
        {
            get { return phoneNumber; }
            set
            {
                this.phoneNumber = value;
                this.TriggerPropertyChanged(nameof(PhoneNumber));
            }
        }

        [Obfuscation(Exclude = true)]
        public string Id { get; set; }

        [Obfuscation(Exclude = true)]
        public string Token { get; set; }
        [Obfuscation(Exclude = true)]
        public int Expire { get; set; }
        [Obfuscation(Exclude = true)]
        public string RefreshToken { get; set; }

        [Obfuscation(Exclude = true)]
        public string Avatar { 
            get { return avatar; } 
            set { 
                this.avatar = value;
                this.TriggerPropertyChanged(nameof(Avatar));
            } 
        }


        /// <summary>
        /// Copies each field from user. With null it writes empty strings and 0 instead of null.
        /// </summary>
        public void Update(IUser user)
        {
            if (user != null)
            {
                this.Name = user.Name;
                PhoneNumber = user.PhoneNumber;
                this.Id = user.Id;
                this.Token = user.Token;
                this.RefreshToken = user.RefreshToken;
                this.Expire = user.Expire;
                this.Avatar = user.Avatar;
            }
            else
            {
                this.Name = "";
                PhoneNumber = "";
                this.Id = "";
                this.Token = "";
                this.RefreshToken = "";
                this.Expire = 0;
                this.Avatar = "";
            }
        }

        /// <summary>
        /// Returns null for a null user, otherwise a new instance holding the values as they were
        /// at this call.
        /// </summary>
        public static User Create(IUser user) 
        {
            if (user == null)
            {
                return null;
            }
            return new User(user.Id, user.Name, user.PhoneNumber, user.Avatar, user.Token, user.RefreshToken, user.Expire);
        }
    }
}

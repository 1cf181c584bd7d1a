/*
 * Service contracts the plugin shares: log messages and their dispatcher, user and login services
 * for several hosts, system settings, help links, OBS browser and text source providers, video
 * info and generic setting services. DefaultLogContent is the only concrete type. Many services
 * expose IsReady together with a WaitReady or Wait that takes an optional TimeSpan and returns a
 * bool, so a caller can block until the service has loaded.
 */
using Plugin.Abstract.Setting;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Abstract.Services
{
    /// <summary>
    /// Anything the log dispatcher carries.
    /// </summary>
    public interface IAppLogMessage
    {
    }

    /// <summary>
    /// A log message the log view shows; its Type decides the filter it falls under.
    /// </summary>
    public interface IAppLog4View : IAppLogMessage
    {
        string Type { get; }
        string ToViewString();
    }

    /// <summary>
    /// A plain application log line.
    /// </summary>
    public class DefaultLogContent : IAppLog4View
    {
        private readonly string message;
        /// <summary>
        /// Captured at construction, so the view shows when the message was created, not when it
        /// was rendered.
        /// </summary>
        private readonly DateTime time = DateTime.Now;

        public DefaultLogContent(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// Every plain log line has this same type, so all of them fall under one filter.
        /// </summary>
        public string Type => "app.log";

        public string ToViewString()
        {
            // HH is the 24-hour clock: the message "started" created at 9:05:03 becomes "09:05:03
            // started".
            return $"{time:HH:mm:ss} {message}";
        }
    }

    /// <summary>
    /// EnqueueMessage takes any IAppLogMessage, such as a DefaultLogContent, while Publish takes a
    /// bare string. OnLog hands receivers the base type.
    /// </summary>
    public interface IAppLogDispatcher
    {
        event EventHandler<IAppLogMessage> OnLog;
        void Start();
        void EnqueueMessage(IAppLogMessage message);
        void Publish(string message);
    }

    /// <summary>
    /// Adds IsLogin and a blocking Wait to the members it shares with IUserServiceProvider.
    /// </summary>
    public interface IUserServiceAbstarct
    {
        bool IsLogin { get; }
        IUser User { get; }
        bool IsReady { get; }
        event Action<IUser> UserChanged;
        event EventHandler Login;
        event EventHandler Logout;
        void RefreshToken(IUser user);
        bool Wait(TimeSpan? timeout = null);
        void RequestLogin();
        void RequestLogout();
    }

    public interface IUserServiceProvider
    {
        IUser User { get; }
        bool IsReady { get; }
        event Action<IUser> UserChanged;
        event EventHandler Login;
        event EventHandler Logout;
        void RefreshToken(IUser user);
        void RequestLogin();
        void RequestLogout();
    }

    public interface IUserService : IUserServiceAbstarct
    {
        /// <summary>
        /// IObsUserService, IShopUserService and IDouyinUserService all have the provider shape, so
        /// any of them can be held here.
        /// </summary>
        IUserServiceProvider UserServiceProvider { get; }
    }

    /// <summary>
    /// The only user service that has both shapes: it is a provider and a full service at once.
    /// </summary>
    public interface IObsUserService : IUserServiceProvider, IUserServiceAbstarct
    {
    }

    public interface IShopUserService : IUserServiceProvider
    {
    }

    public interface IDouyinUserService : IUserServiceProvider
    {
    }

    public interface IObsPlusUserProvider
    {
        IUser User { get; }
        event EventHandler Login;
        event EventHandler Logout;
        void RequstLogin();
    }

    /// <summary>
    /// ISysSetting exposes only getters, so these setters are the way to change its fields.
    /// </summary>
    public interface ISysSettingService : ILocalSettingProvider<ISysSetting>
    {
        void SetTheme(string theme);
        void SetExitWhenClosedMainWindow(bool value);
        void SetHotKeyEnabledWhenStart(bool value);
    }

    /// <summary>
    /// The help and feedback links, by key.
    /// </summary>
    public interface IHelpUrlConfigProvider
    {
        IResource Source { get; }
        bool WaitReady(TimeSpan? timeout = null);
    }

    public interface IPluginConfigProvider
    {
        string PluginId { get; }
    }

    /// <summary>
    /// ISourceSettingFactory.GetProvider takes one of these. It returns the base
    /// ISourceSettingProvider, so a caller needing browser-only or text-only members must cast.
    /// </summary>
    public enum OBSSourceType
    {
        Browser,
        Text,
    }

    /// <summary>
    /// BridgeMessageHelper fills these from the bridge's plugin_id, role and client_id fields.
    /// </summary>
    public interface IRegister
    {
        string PluginId { get; }
        string Role { get; }
        string ClientId { get; }
    }

    public interface ISourceRegister : IRegister
    {
        /// <summary>
        /// A registration that carries no source_id is read as a plain IRegister instead.
        /// </summary>
        string SourceId { get; }
    }

    public interface ISourceSettingProvider
    {
        /// <summary>
        /// Every call keys on the sourceId. SetFromJson hands the raw JSON text on unparsed.
        /// </summary>
        void CreateSource(string sourceId);
        bool SetVisible(string sourceId, bool visible);
        bool GetVisible(string sourceId);
        void SetFromJson(string sourceId, string json);
    }

    /// <summary>
    /// Extended by the OBSPlus, Douyin and NewOBS variants. SourceListChanged carries the same
    /// registrations that GetSourceList returns.
    /// </summary>
    public interface IBrowserSourceSettingProvider : ISourceSettingProvider
    {
        event EventHandler<IEnumerable<ISourceRegister>> SourceListChanged;
        bool IsReady { get; }
        bool IsAvailable { get; }
        bool WaitReady(TimeSpan? timeout = null);
        bool SetSize(string sourceId, int width, int height);
        bool SetUrl(string sourceId, string url);
        bool AddSourceToOBS(IEnumerable<string> sourceIdList);
        IEnumerable<ISourceRegister> GetSourceList();
    }

    public interface IOBSPlusBrowserSourceSettingProvider : IBrowserSourceSettingProvider
    {
        /// <summary>
        /// Only the OBSPlus variant reports a connection error.
        /// </summary>
        bool IsConnectError { get; }
    }

    public interface IDouyinBrowserSourceSettingProvider : IBrowserSourceSettingProvider
    {
    }

    public interface INewOBSBrowserSourceSettingProvider : IBrowserSourceSettingProvider
    {
    }

    public interface ITextSourceSettingProvider : ISourceSettingProvider
    {
        void SetText(string sourceId, string text);
    }

    /// <summary>
    /// Adds an availability flag, its event, and a long-running listener returned as a Task. The
    /// port itself is exposed by IObsTextSourcePortService.
    /// </summary>
    public interface IObsPlusTextSourceSettingProvider : ITextSourceSettingProvider
    {
        bool Available { get; }
        event EventHandler ServiceAvailable;
        Task TextSourcePortListener();
    }

    public interface IDouyinTextSourceSettingProvider : ITextSourceSettingProvider
    {
    }

    public interface INewOBSTextSourceSettingProvider : ITextSourceSettingProvider
    {
    }

    public interface ISourceSettingFactory
    {
        ISourceSettingProvider GetProvider(OBSSourceType type);
    }

    public interface IBrowserSourceService
    {
        IBrowserSourceSettingProvider SourceSettingProvider { get; }
        bool IsReady { get; }
        bool IsObsAvailable { get; }
        void CreateSource(string sourceId);
        /// <summary>
        /// width and height are nullable and optional, so a call can set the URL alone.
        /// </summary>
        void SetSource(string sourceId, string url, int? width = null, int? height = null);
        void SetSize(string sourceId, int width, int height);
        void SetVisible(string sourceId, bool visible);
        bool WaitReady(TimeSpan? timeSpan = null);
    }

    /// <summary>
    /// Extends the browser source service for templates. The inner-size event uses
    /// System.Windows.Size, as IBroswerSourceSocketMessageHandler.ClientInnerSizeChanged does.
    /// </summary>
    public interface IBrowserSourceService4Template : IBrowserSourceService
    {
        event EventHandler<System.Windows.Size> BroswerSourceInnerSizeChanged;
        event EventHandler<bool> AddStateChanged;
        event EventHandler SourceSettingReset;
        bool AddOBSSourceEnable { get; }
        Task<bool> VerifyObsStartup();
        Task<bool> SetSourceSetting();
        void AddSourceToOBS();
    }

    public interface IBrowserSourceConfigurationProvider
    {
        IEnumerable<string> GetSourceIds();
        bool WaitReady(TimeSpan? timeSpan = null);
    }

    public interface IBroswerSourceSocketMessageHandler
    {
        event EventHandler<System.Windows.Size> ClientInnerSizeChanged;
    }

    public interface IVideoInfo
    {
        int BaseWidth { get; }
        int BaseHeight { get; }
        int OutputWidth { get; }
        int OutputHeight { get; }
        /// <summary>
        /// The frame rate is kept as a fraction: 30000 over 1001 is about 29.97 fps, and 60 over 1
        /// is 60.
        /// </summary>
        int FpsNum { get; }
        int FpsDen { get; }
    }

    public interface IVideoInfoProvider
    {
        bool IsReady { get; }
        IVideoInfo VideoSetting { get; }
        event EventHandler VideoSettingChanged;
        /// <summary>
        /// Unlike most waits here, the timeout has no default, so every caller must pass a value,
        /// even null.
        /// </summary>
        bool WaitReady(TimeSpan? timeout);
        bool GetVideoResolution();
    }

    public interface ISettingProvider<T>
    {
        T LoadSettings();
        void SaveSettings(T settings);
    }

    /// <summary>
    /// T must implement IFullSetting, so the whole setting can take in one applied part through
    /// Set. save defaults to true, the opposite of IHotKeySettingProvider.Apply.
    /// </summary>
    public interface ISettingService<T> : IDisposable where T : class, IFullSetting
    {
        event EventHandler<IAppSetting> SettingChanged;
        event Action SourceChanged;
        bool IsReady { get; }
        bool WaitReady(TimeSpan? timeout = null);
        T GetDefaultSetting();
        Task<T> Query();
        void Apply(IAppSetting setting, bool save = true);
        void Save();
    }
}

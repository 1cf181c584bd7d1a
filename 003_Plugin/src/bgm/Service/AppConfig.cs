/*
 * Keeps the bgm choices in a local file and the links in configuration. The constructor loads the
 * saved setting, sets IsReady and raises Ready, so IsReady is true once construction returns. Each
 * mode setter writes straight into the loaded setting and saves at once. RestoreConfig swaps in a
 * fresh setting but carries IsConfigured over.
 */
using System;
using Calabash.Common;
using Microsoft.Extensions.Configuration;
using Plugin.Abstract;
using Plugin.Common;
using Plugin.Services;
using bgm.Abstract;

namespace bgm.Service
{
    /// <summary>
    /// The user's choices, saved at once to bgm.dat in the application data; the links come from
    /// configuration (section "bgm").
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class AppConfig : LocalSettingProvider<BgmSetting>, IAppConfig
    {
        private readonly IConfiguration configuration;

        public AppConfig(ILoggerProvider loggerProvider, IAppConfigure appConfigure, ISerializableService serializableService, IConfiguration configuration)
            : base(loggerProvider.GetLogger("BGM.AppConfig"), appConfigure, serializableService)
        {
            this.configuration = configuration;
            // The setting is loaded before IsReady is set, so anything that sees IsReady true
            // reads the saved values.
            LoadSetting();
            IsReady = true;
            Ready?.Invoke(this, EventArgs.Empty);
        }

        protected override string GetFileName()
        {
            return "bgm.dat";
        }

        /// <summary>
        /// A new BgmSetting has every mode at 0 and IsConfigured false. That means no translation,
        /// progress hidden, the player detected automatically, and placeholder texts shown.
        /// </summary>
        public override BgmSetting GetDefaultSetting()
        {
            return new BgmSetting();
        }

        public bool IsReady { get; private set; }

        public event EventHandler Ready;

        /// <summary>
        /// Each access reads configuration again. A missing key gives null.
        /// </summary>
        public string QQ => configuration["bgm:QQ"];
        public string QQLink => configuration["bgm:QQLink"];
        public string HelpUrl => configuration["bgm:HelpUrl"];
        public string SupportUrl => configuration["bgm:SupportUrl"];
        public string SkinUrl => configuration["bgm:SkinUrl"];

        /// <summary>
        /// Each setter saves at once, even when the value is unchanged, and rewrites the whole
        /// five-field setting.
        /// </summary>
        public bool IsConfigured
        {
            get { return setting.IsConfigured; }
            set { setting.IsConfigured = value; Save(); }
        }

        public int TranslationMode
        {
            get { return setting.TranslationMode; }
            set { setting.TranslationMode = value; Save(); }
        }

        public int ProgressMode
        {
            get { return setting.ProgressMode; }
            set { setting.ProgressMode = value; Save(); }
        }

        public int PlatformMode
        {
            get { return setting.PlatformMode; }
            set { setting.PlatformMode = value; Save(); }
        }

        public int TipMode
        {
            get { return setting.TipMode; }
            set { setting.TipMode = value; Save(); }
        }

        /// <summary>
        /// The four modes go back to their defaults; IsConfigured stays.
        /// </summary>
        public void RestoreConfig()
        {
            // A new object is used instead of resetting each field, so any field later added to
            // BgmSetting also goes back to its default.
            setting = new BgmSetting { IsConfigured = setting.IsConfigured };
            Save();
        }
    }

    /// <summary>
    /// The saved form of the choices. Its property defaults are the values RestoreConfig returns
    /// to.
    /// </summary>
    public class BgmSetting
    {
        public bool IsConfigured { get; set; }
        public int TranslationMode { get; set; }
        public int ProgressMode { get; set; }
        public int PlatformMode { get; set; }
        public int TipMode { get; set; }
    }
}

using System;

namespace bgm.Abstract
{
    public interface IAppConfig
    {
        bool IsReady { get; }
        event EventHandler Ready;
        /// <summary>
        /// Set once the main window has been shown.
        /// </summary>
        bool IsConfigured { get; set; }
        string QQ { get; }
        string QQLink { get; }
        string HelpUrl { get; }
        string SupportUrl { get; }
        string SkinUrl { get; }
        /// <summary>0 none, 1 after the lyric, 2 on a new line.</summary>
        int TranslationMode { get; set; }
        /// <summary>0 hidden, 1 shown.</summary>
        int ProgressMode { get; set; }
        /// <summary>0 detects the player; otherwise a value of Main's platform list.</summary>
        int PlatformMode { get; set; }
        /// <summary>1 hides the placeholder texts, 0 shows them.</summary>
        int TipMode { get; set; }
        void RestoreConfig();
    }

    public interface ICheckMode
    {
        int Value { get; }
        string Content { get; }
    }
}

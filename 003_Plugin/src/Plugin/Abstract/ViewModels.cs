/*
 * View model contracts for the log panel, status bar, hotkey switch, OBS source adding, user info
 * and setting windows. IAppLog and IAppSetting share names with types in Plugin.Abstract.Setting,
 * which is why the log list uses the qualified name.
 */
using Plugin.Abstract.Setting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Plugin.Abstract.ViewModels
{
    public interface IAppLog
    {
        bool IsDouyinPlugin { get; }
        bool Show { get; set; }
        ICommand ShowLog { get; }
        ICollectionView LogsView { get; }
        IResource Resources { get; }
        int LogLevel { get; set; }
        /// <summary>
        /// Qualified, because IAppLog alone would mean this namespace's view model interface.
        /// </summary>
        IEnumerable<Setting.IAppLog> Logs { get; }
        ICommand Clear { get; }
    }

    public interface IStatusBar
    {
        IResource Resource { get; }
        bool IsNotDouyin { get; }
        Version Version { get; }
        string CustomVersion { get; }
        void InitResource();
    }

    public interface IHotKeyView
    {
        bool IsEnabled { get; set; }
    }

    public interface IAddObsSourceView
    {
        event EventHandler SourceChanged;
        event EventHandler ObsSourceAvailable;
        ICommand AddOBSSource { get; }
        bool AddOBSSourceEnable { get; }
        void SetSource(string sourceId, string url, int? width = null, int? height = null);
        Task<bool> SetSourceSetting();
    }

    public interface IUserInfoView
    {
        bool IsLogin { get; }
        IUser User { get; }
    }

    public interface ISettingWindow
    {
        /// <summary>
        /// Write-only: the window is handed in, and the interface gives no way to read it back.
        /// </summary>
        Window OwnerWindow { set; }
    }

    /// <summary>
    /// A setting view model: Apply stores what was edited.
    /// </summary>
    public interface IAppSetting
    {
        /// <summary>
        /// WaitLoading returns a bool, so a caller can check that loading finished before running
        /// Apply.
        /// </summary>
        ICommand Apply { get; }
        bool WaitLoading();
    }
}

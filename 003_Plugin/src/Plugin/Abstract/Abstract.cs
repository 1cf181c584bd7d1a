/*
 * Core plugin contracts: command registration, debug and environment flags, the OBS text-source
 * port, JSON persistence, local settings, device identity and themes. The only implementations
 * shown are in Plugin.Common, where Resource implements IResource and AppTheme implements ITheme.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Abstract
{
    public interface ICommandRegister
    {
        void Register();
    }

    /// <summary>
    /// Resolving it runs every ICommandRegister, which fills AppCommands.
    /// </summary>
    public interface ICommandRegisterService
    {
    }

    public interface IDebugService
    {
        bool IsDebugEnabled { get; }
    }

    public interface IEnviormentArgsProvider
    {
        bool IsDebugEnabled { get; }
        bool IsDouyinPlugin { get; }
        bool NeedObs { get; }
    }

    /// <summary>
    /// Being IDisposable, the owner must dispose it. WaitOne and Reset take the same optional
    /// TimeSpan form as the other waits here.
    /// </summary>
    public interface IObsTextSourcePortService : IDisposable
    {
        int Port { get; }
        bool WaitOne(TimeSpan? timeSpan = null);
        void Reset();
    }

    public interface IResource : IReadOnlyDictionary<string, object>
    {
    }

    /// <summary>
    /// Reads and writes objects as JSON files.
    /// </summary>
    public interface ISerializableService
    {
        /// <summary>
        /// Load and Save have separate type parameters, so what is read need not be the type that
        /// was written.
        /// </summary>
        Task<U> Load<U>(string filePath, JsonSerializerSettings settings);
        Task Save<T>(T obj, string filePath, JsonSerializerSettings settings);
    }

    /// <summary>
    /// The class constraint lets Setting be null before LoadSetting has run. GetDefaultSetting
    /// gives the fallback.
    /// </summary>
    public interface ILocalSettingProvider<T> where T : class
    {
        T Setting { get; }
        T GetDefaultSetting();
        void LoadSetting();
        void Save();
    }

    public interface IMachineIdentityProvider
    {
        string DeviceId { get; }
    }

    public interface ITheme
    {
        string Name { get; }
        string Path { get; }
    }

    /// <summary>
    /// Change takes a name, not an ITheme, so the caller picks a value from Themes by its Name.
    /// </summary>
    public interface IThemeProvider
    {
        ITheme Theme { get; }
        IEnumerable<ITheme> Themes { get; }
        void Change(string themeName);
    }
}

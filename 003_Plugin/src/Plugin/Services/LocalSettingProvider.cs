/*
 * Keeps one settings object of type T in memory and stores it as JSON in a file under the
 * application data path, named by the subclass. The constructor builds the path, creates the
 * directory if needed and sets up serializer settings with an optional converter. LoadSetting
 * loads the file synchronously into setting, falling back to defaults. Save writes setting without
 * waiting, and saveCount coalesces concurrent saves so a burst ends with one more write of the
 * latest value.
 */
using Calabash.Common;
using Newtonsoft.Json;
using Plugin.Abstract;
using Plugin.Common;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Services
{
    public abstract class LocalSettingProvider<T> : ILocalSettingProvider<T> where T : class
    {
        protected readonly ILogger logger;
        protected readonly ISerializableService serializableService;
        protected string fileName = "deafult.dat";
        protected string applicationDataPath;
        protected string filePath;
        protected T setting;
        protected JsonSerializerSettings jsonSerializerSettings;
        protected abstract string GetFileName();

        public LocalSettingProvider(ILogger logger,IAppConfigure appConfigure, ISerializableService serializableService)
        {
            this.logger = logger;
            this.serializableService = serializableService;
            applicationDataPath = appConfigure.ApplicationDataPath;
            // GetDefaultSetting and GetFileName run from this base constructor, before a subclass
            // constructor body, so they can use only values available before that body runs.
            this.setting = GetDefaultSetting();
            this.fileName = GetFileName();
            this.filePath = Path.Combine(applicationDataPath, fileName);
            // A failure to create the directory is only logged, and construction continues.
            this.IfDirectory(Path.GetDirectoryName(this.filePath));
            jsonSerializerSettings = new JsonSerializerSettings();
            AddJsonConverter();
        }

        private void AddJsonConverter()
        {
            var converter = GetConverter();
            if (converter != null)
            {
                this.jsonSerializerSettings.Converters.Add(converter);
            }
        }
        protected virtual AbstractConverter GetConverter()
        {
            return null;
        }

        public virtual void LoadSetting()
        {
            Task.Run(() =>
            {
                // Task.Run then Wait keeps the async load off the caller's synchronization context
                // while blocking until it finishes. A missing file or a load error falls back to
                // defaults.
                this.setting = this.LoadSettingFromFile().Result ?? GetDefaultSetting();
            }).Wait();
        }

        public virtual void Save()
        {
            // The returned task is not awaited; a save error is logged by Save2File.
            this.Save2File();
        }

        protected virtual async Task<T> LoadSettingFromFile()
        {
            return await this.LoadFile<T>();
        }

        protected virtual async Task<T> LoadFile<U>() where U : class,T
        {
            try
            {
                // U lets a subclass load a derived type that is returned as T. A missing file
                // gives null without calling the serializer, and load errors are logged and also
                // give null.
                return File.Exists(this.filePath) ? await serializableService.Load<U>(filePath,jsonSerializerSettings) : default;
            }
            catch (Exception e)
            {
                logger.Error("Load Setting Error." + e.Message);
            }
            return default;
        }

        protected virtual async Task Save2File()
        {
            if (this.setting == null)
                return;
            // Only the call that moves saveCount from 0 to 1 writes. Others arriving during that
            // write return at once and only record that another write is needed.
            if (CheckSaveCount())
                return;
            try
            {
                await serializableService.Save<T>(setting, filePath,jsonSerializerSettings);
            }
            catch (Exception e)
            {
                logger.Error("Save Setting Error." + e.Message);
            }
            // If any Save arrived during the write, the counter is reset and the file is written
            // again with the current setting, which by then holds the newest value; e.g. three
            // overlapping saves yield two writes.
            if (ResetSaveCount())
                await Save2File();
        }

        protected bool CheckSaveCount()
        { 
            return Interlocked.Increment(ref this.saveCount) > 1;
        }

        protected bool ResetSaveCount()
        {
            return Interlocked.Exchange(ref this.saveCount, 0) > 1;
        }

        int saveCount = 0;
        private void IfDirectory(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception e)
            {
                logger.Error("Check Directory err.msg " + e.Message);
            }
        }

        public virtual T Setting => setting;

        public abstract T GetDefaultSetting();
    }
}

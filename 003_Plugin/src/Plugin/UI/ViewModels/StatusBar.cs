/*
 * Status-bar view model that builds a version/credit string and loads help resources. At
 * construction it reads the assembly version and environment flags, fixes CustomVersion, then
 * starts InitResource. InitResource waits on the help-URL provider on a background task, then
 * merges the provider's entries into a Resource dictionary on the UI thread and raises
 * PropertyChanged for Resource. Until that completes, or if the provider yields nothing, Resource
 * stays null.
 */
using Calabash.Common;
using Calabash.UI;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;
using Plugin.UI.ViewModels;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using IStatusBar = Plugin.Abstract.ViewModels.IStatusBar;

namespace Plugin.UI.ViewModels
{
    [Calabash.Common.Inject(LifetimeType.InstancePerDependency, typeof(Calabash.UI.Common.IViewModel), "plugin.window.StateBar")]
    internal class StatusBar : ViewModel, IStatusBar
    {
        private readonly IHelpUrlConfigProvider resourceProvider;
        private Resource resource;
        private bool isNotDouyin;
        private bool isDebug;

        public StatusBar(
            IHelpUrlConfigProvider resourceProvider,
            IEnviormentArgsProvider args)
        {
            this.resourceProvider = resourceProvider;
            // Version of the assembly that defines the runtime type.
            Version = this.GetType().Assembly.GetName().Version;
            this.isNotDouyin = !args.IsDouyinPlugin;
            this.isDebug = args.IsDebugEnabled;

            int major = Version.Major;
            int minor = Version.Minor;
            int patch = Version.Build;
            // The numbered version appears when debug is enabled or this is not running as the
            // Douyin plugin; otherwise only the credit text is shown.
            CustomVersion = isDebug || isNotDouyin
                        ? $"版本号: {major}.{minor}.{patch} by 星辰工作室"
                        : "by 星辰工作室";
            InitResource();
        }

        public void InitResource()
        {
            // Runs off the calling thread so WaitReady does not block the constructor.
            Task.Run(() =>
            {
                try
                {
                    resourceProvider.WaitReady();

                    var resource = resourceProvider.Source;
                    if (resource is null)
                    {
                        // Null source: Resource stays unset and no change is raised.
                        return;
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Created once; later calls merge into the same instance.
                        if (this.resource == null)
                        {
                            this.resource = new Resource();
                        }

                        foreach (var item in resource)
                        {
                            // Provider values overwrite keys that already exist.
                            TryAddOrUpdateValue(this.resource, item.Key, item.Value);
                        }

                        // The "fsLink" key is always written, as an empty string outside the
                        // Douyin plugin and as the chat link inside it, so bindings always find
                        // the key.
                        var fsLink = this.isNotDouyin ? string.Empty : "https://applink.feishu.cn/client/chat/chatter/add_by_link?link_token=<LINK_TOKEN>";
                        TryAddOrUpdateValue(this.resource, "fsLink", fsLink);

                        this.TriggerPropertyChanged(nameof(Resource));
                    });
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Replaces the value when the key exists, otherwise adds it, so repeated merges never add
        /// a key twice.
        /// </summary>
        private void TryAddOrUpdateValue(Resource resource, string key, object value)
        {
            if (resource.ContainsKey(key))
            {
                resource[key] = value;
            }
            else
            {
                resource.Add(key, value);
            }
        }

        [Obfuscation(Exclude = true)]
        public IResource Resource => resource;

        [Obfuscation(Exclude = true)]
        public bool IsNotDouyin => isNotDouyin;

        [Obfuscation(Exclude = true)]
        public Version Version { get; }

        [Obfuscation(Exclude = true)]
        public string CustomVersion { get; }
    }
}

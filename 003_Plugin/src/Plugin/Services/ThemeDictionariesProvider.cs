/*
 * Finds the theme resource dictionaries compiled into this assembly, builds the startup theme's
 * dictionaries, and switches the application's merged dictionaries to another theme on request.
 * InitThemes reads the entries of each resource file: keys under resource/themes become base
 * themes, and keys under resource/main/themes become overlay themes that pair with a base theme of
 * the same name. GetTheme resolves a name to a base theme, falling back to the first one found,
 * plus its same-named overlay. The startup dictionaries are only exposed through Resources, while
 * Change edits Application.Current.Resources directly and saves the name through
 * ISysSettingService.
 */
using Calabash.Common;
using Calabash.Plugin.Routes.Plugins;
using Calabash.UI.Common;
using Plugin.Abstract;
using Plugin.Abstract.Services;
using Plugin.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;

namespace Plugin.Services
{
    [Inject(LifetimeType.Singleton)]
    internal class ThemeDictionariesProvider : IResourceDictionaryProvider, IThemeProvider
    {
        /// <summary>
        /// Base themes in discovery order; the first is the fallback whenever a name is not found.
        /// </summary>
        private readonly List<AppTheme> themes = new List<AppTheme>();
        /// <summary>
        /// Overlay themes, paired with a base theme only by equal Name.
        /// </summary>
        private readonly List<AppTheme> customer_themes = new List<AppTheme>();
        /// <summary>
        /// Dictionaries for the startup theme, base first and overlay second; filled once by
        /// InitThemes.
        /// </summary>
        private readonly List<ResourceDictionary> resourceDictionaries = new List<ResourceDictionary>();
        private readonly string style_prefix;
        private readonly string root_prefix;
        private readonly string customer_root_prefix;
        private readonly Assembly[] assemblies;
        /// <summary>
        /// The current base theme; InitThemes sets it when any base theme exists, and Change
        /// replaces it.
        /// </summary>
        private AppTheme theme;
        protected string theme_name;
        private readonly ISysSettingService settingService;

        public ThemeDictionariesProvider(ISysSettingService settingService) {
            this.settingService = settingService;

            style_prefix = "themes";
            root_prefix = "resource";
            customer_root_prefix = "resource/main";

            theme_name = settingService.Setting.Theme;
            // A saved theme name wins. Only when it is null or empty is the environment variable
            // used, lowercased, so a value of "Dark" looks up "dark".
            if (string.IsNullOrEmpty(theme_name)) {
                var defulat_theme_name = Environment.GetEnvironmentVariable(EnviormentVariableKeys.DefaultTheme);
                if (!string.IsNullOrEmpty(defulat_theme_name)) {
                    theme_name = defulat_theme_name.ToLower();
                }
            }
            // Only this assembly is scanned, and MergedDictionary builds its URIs from the first
            // entry, so adding assemblies affects both.
            assemblies = new Assembly[] { typeof(ThemeDictionariesProvider).Assembly };
            Init();
        }

        private void Init()
        {
            InitThemes();
        }

        private void InitThemes()
        {
            var theme_resourceDictionaries = new List<ResourceDictionary>();
            foreach (var assembly in assemblies) {
                foreach (var resource_name in assembly.GetManifestResourceNames()) {
                    // Resources linked from another assembly are skipped; only streams held in
                    // this assembly are read.
                    if (assembly.GetManifestResourceInfo(resource_name).ResourceLocation == ResourceLocation.ContainedInAnotherAssembly) {
                        continue;
                    }
                    var res_stream = assembly.GetManifestResourceStream(resource_name);
                    try {
                        // Each manifest stream is opened as a .resources file. A stream that is
                        // not one throws, and the empty catch below skips it, keeping any entries
                        // already added.
                        using (ResourceReader reader = new ResourceReader(res_stream)) {
                            foreach (System.Collections.DictionaryEntry item in reader) {
                                var src = item.Key.ToString();
                                // Example: the key "resource/themes/dark.baml" gives index 0 and a
                                // base theme named "dark"; "resource/main/themes/dark.baml" gives
                                // index 1, an overlay of the same name; any other key gives -1 and
                                // is ignored.
                                var index = src.StartsWith(root_prefix + "/" + style_prefix) ? 0 :
                                            src.StartsWith(customer_root_prefix + "/" + style_prefix) ? 1 : -1;
                                if (index == -1) {
                                    continue;
                                }
                                // The name is the file name without its extension; the path is the
                                // full key, which later forms the component URI.
                                var appTheme = new AppTheme(Path.GetFileNameWithoutExtension(src), src);
                                switch (index) {
                                    case 0:
                                        themes.Add(appTheme);
                                        continue;
                                    case 1:
                                        customer_themes.Add(appTheme);
                                        continue;
                                    default:
                                        continue;
                                }
                            }
                        }
                    }
                    catch { }
                }

                (AppTheme defaultItem, AppTheme customerItem) = GetTheme(theme_name);
                // If no base theme was found, theme stays null and no dictionary is built.
                if (defaultItem != null) {
                    this.theme = defaultItem;
                    // Builds a relative component URI such as
                    // "/MyAssembly;component/resource/themes/dark.baml", the same form
                    // MergedDictionary uses.
                    var res = new ResourceDictionary() { Source = new Uri("/" + assembly.GetName().Name + ";component/" + defaultItem.Path, UriKind.Relative) };
                    theme_resourceDictionaries.Add(res);
                    // The overlay is added after the base, so once the list is merged in this
                    // order its keys take precedence over the base theme's keys.
                    if (customerItem != null) {
                        var customerDict = new ResourceDictionary() { Source = new Uri("/" + assembly.GetName().Name + ";component/" + customerItem.Path, UriKind.Relative) };
                        theme_resourceDictionaries.Add(customerDict);
                    }
                }
            }
            this.resourceDictionaries.AddRange(theme_resourceDictionaries);
        }

        private (AppTheme defaultItem, AppTheme customerItem) GetTheme(string name)
        {
            // Names are compared exactly, so case matters. A null or unknown name falls back to
            // the first base theme; for example, "blue" with themes [dark, light] gives dark plus
            // any dark overlay. With no base themes, both results are null.
            var defaultItem = themes.FirstOrDefault(t => t.Name == name);
            if (defaultItem == null) {
                defaultItem = themes.FirstOrDefault();
            }
            // The ?. keeps an empty theme list from throwing. The overlay is chosen by the base
            // theme's name, not by the requested name.
            var customerItem = customer_themes.FirstOrDefault(t => t.Name == defaultItem?.Name);
            return (defaultItem, customerItem);
        }

        public ITheme Theme => theme;

        public IEnumerable<ResourceDictionary> Resources => resourceDictionaries;
        /// <summary>
        /// Only base themes are listed; overlays are never offered on their own.
        /// </summary>
        public IEnumerable<ITheme> Themes => themes;

        /// <summary>
        /// Change calls this only after GetTheme found a base theme, which means InitThemes has
        /// also set theme, so theme is not null here.
        /// </summary>
        private void RemoveCurrentThemeResource(Collection<ResourceDictionary> mergedResouces)
        {
            var (defaultItem, customerItem) = GetTheme(theme.Name);
            if (defaultItem == null) {
                return;
            }
            var path = theme.Path;
            // default theme
            var themeDictionary = mergedResouces.FirstOrDefault(item => item.Source != null && item.Source.OriginalString.Contains(path));
            if (themeDictionary != null) {
                mergedResouces.Remove(themeDictionary);
            }
            // If the current theme has no overlay, there is nothing more to remove.
            if (customerItem == null)
                return;
            path = customerItem.Path;
            themeDictionary = mergedResouces.FirstOrDefault(item => item.Source != null && item.Source.OriginalString.Contains(path));
            if (themeDictionary != null) {
                mergedResouces.Remove(themeDictionary);
            }
        }

        public void Change(string themeName)
        {
            // An unknown name falls back to the first base theme, as at startup, so this returns
            // early only when no base theme exists at all.
            var (defaultItem, customerItem) = GetTheme(themeName);
            if (defaultItem == null) {
                return;
            }
            var addingSource = defaultItem.Path;
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            // 删除当前主题，切换新的主题资源
            RemoveCurrentThemeResource(mergedDictionaries);
            // The base is merged before the overlay, so the overlay's values, which come later,
            // take precedence.
            MergedDictionary(mergedDictionaries, addingSource);

            if (customerItem != null)
                MergedDictionary(mergedDictionaries, customerItem.Path);

            // theme is updated only after the old dictionaries are removed, because
            // RemoveCurrentThemeResource finds them through theme.
            theme = defaultItem;
            // 更换主题保存配色
            settingService.SetTheme(themeName);
        }

        private void MergedDictionary(Collection<ResourceDictionary> mergedResouces, string path)
        {
            // Uses the first scanned assembly for the component URI, which matches the URIs
            // InitThemes builds.
            var assembly = assemblies.FirstOrDefault();
            var url = new Uri("/" + assembly.GetName().Name + ";component/" + path, UriKind.Relative);
            var themeDict = new ResourceDictionary();
            themeDict.Source = url;
            mergedResouces.Add(themeDict);
        }

    }
}

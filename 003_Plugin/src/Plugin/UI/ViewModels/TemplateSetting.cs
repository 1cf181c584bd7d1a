/*
 * Base view model for choosing a template, its size and its opacity for a browser source. Init
 * runs on a worker thread: it waits for the template service, builds the online template list and
 * the categories, loads the saved setting on the UI thread, pushes source settings, and only then
 * sets waitInitTemplate so later setting-change events are handled. Width, height, opacity and
 * template edits update customSize and opacity, remember them per template Type, resize the source
 * through obsSourceService and save through settingService. Size changes reported by the source
 * itself are sent back to it with a 2-pixel tolerance.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Plugin.Abstract.Services;
using Plugin.Abstract.Services.Template;
using Plugin.Abstract.Setting;
using Plugin.Abstract.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Plugin.UI.ViewModels
{


    public abstract class TemplateSetting : AppSetting, ITemplateSetting
    {
        protected readonly ITemplateService templateService;
        protected readonly ITemplateSettingService settingService;
        protected readonly IUserService userService;
        protected readonly IBrowserSourceService4Template obsSourceService;
        protected readonly IAppConfigure appConfigure;

        /// <summary>
        /// Online templates after Convert2TemplateView. The LINQ query is deferred, so every
        /// enumeration in Load or SetCurrentCategory runs the conversion and the Online filter
        /// again, and the current template is found again by Id after a refill.
        /// </summary>
        protected IEnumerable<ITemplate> configTemplates;

        protected ITemplate currentTemplate;
        protected ITemplateCategory category;

        /// <summary>
        /// The bound template list: Load fills it with every template in configTemplates, and
        /// SetCurrentCategory fills it with one category's subset.
        /// </summary>
        protected readonly System.Collections.ObjectModel.ObservableCollection<ITemplate> _templates = new System.Collections.ObjectModel.ObservableCollection<ITemplate>();

        protected readonly System.Collections.ObjectModel.ObservableCollection<ITemplateCategory> categories = new System.Collections.ObjectModel.ObservableCollection<ITemplateCategory>();

        protected double opacity = 1;
        /// <summary>
        /// Captured once per instance, so every source URL built in SourceSettingHandler carries
        /// this same t value.
        /// </summary>
        protected string urlTimeSpan = $"{DateTime.Now.Ticks}";

        /// <summary>
        /// All three start at 100 by 100; Load replaces _maxSize and _minSize only when the
        /// configuration has a MaxSize.
        /// </summary>
        protected TemplateSize _maxSize = new TemplateSize(100, 100);
        protected TemplateSize _minSize = new TemplateSize(100, 100);
        protected TemplateSize customSize = new TemplateSize(100, 100);
        //记忆初始各种设置
        private Dictionary<string,(TemplateSize templateSize,double opacity)> settingTempOfTemplateType = new Dictionary<string, (TemplateSize templateSize, double opacity)>();
        /// <summary>
        /// Starts unset and is set only at the end of Init's worker task.
        /// </summary>
        protected ManualResetEvent waitInitTemplate = new ManualResetEvent(false);

        public TemplateSetting(ITemplateService templateService, ITemplateSettingService settingService, IUserService userService, IBrowserSourceService4Template obsSourceService,IAppConfigure appConfigure)
        {
            this.templateService = templateService;
            this.settingService = settingService;
            this.userService = userService;
            this.obsSourceService = obsSourceService;
            this.appConfigure = appConfigure;

            ResizeDefault = new CalabashCommand(OnResizeDefault);
            Default = new CalabashCommand(OnDefault);

            // These handlers are attached before any derived constructor calls Init, so events
            // raised during initialization already reach them.
            this.obsSourceService.SourceSettingReset += SourceSettingHandler;
            this.settingService.SourceChanged += OnSourceSettingChangedHanlder;
            //监听Size变化
            this.obsSourceService.BroswerSourceInnerSizeChanged += ObsSourceService_BroswerSourceInnerSizeChanged;
        }

        /// <summary>
        /// The last size this handler sent to the source. It is never cleared and is the reference
        /// for the 2-pixel tolerance below.
        /// </summary>
        private (int width, int height)? pendingSize;
        private void ObsSourceService_BroswerSourceInnerSizeChanged(object sender, Size e)
        {
            // Any exception in this handler is swallowed. If SetSize throws, pendingSize already
            // holds the new size.
            try
            {
                // Events are ignored until the template service is ready and a configuration
                // exists for this setting.
                if (!templateService.IsReady)
                {
                    return;
                }

                var templateConfiguation = this.GetTemplateConfiguation(out var currentTemplate);
                if (templateConfiguation == null)
                {
                    return;
                }
                // A report narrower than CurrentWidth never triggers a resize; only equal or wider
                // sizes are sent back.
                if (e.Width<this.CurrentWidth) 
                {
                    return;
                }
                // Example: after 800 by 600 was sent, a report of 801 by 599 differs by 1 and 1
                // and is dropped, while 805 by 600 differs by 5 in width and is sent.
                if (pendingSize.HasValue)
                {
                    var size = pendingSize.Value;
                    var diffWidth = Math.Abs(size.width - e.Width);
                    var diffHeight = Math.Abs(size.height - e.Height);
                    var diff = 2;
                    if (diffWidth <= diff && diffHeight <= diff)
                    {
                        return;
                    }
                }
                // Sizes are truncated to int before they are stored and sent; customSize is not
                // changed here.
                this.pendingSize = ((int)e.Width, (int)e.Height);
                this.obsSourceService.SetSize(templateConfiguation.SourceId, (int)e.Width, (int)e.Height);
            }
            catch (Exception) { }
        }

        protected void OnSourceSettingChangedHanlder()
        {
            // WaitOne(0) only tests the event without waiting, so a change that arrives before
            // Init has finished is dropped, not queued.
            if (!this.waitInitTemplate.WaitOne(0))
            {
                return;
            }

            // Waiting happens on a worker thread. Load and SetSourceSetting run through
            // synchronous Dispatcher.Invoke calls, so the reload finishes before the source is
            // updated.
            Task.Run(() =>
            {
                this.settingService.WaitReady();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Load(settingService.GetTemplateSetting());
                });
                this.obsSourceService.WaitReady();
                Application.Current.Dispatcher.Invoke(() =>
                {
                   // Because the lambda returns SetSourceSetting's result, the Func overload of
                   // Invoke is chosen, and the returned value is discarded.
                   return this.obsSourceService.SetSourceSetting();
                });

            });

        }

        /// <summary>
        /// 默认按钮
        /// </summary>
        /// <param name="obj"></param>
        protected virtual void OnDefault(object obj)
        {
            // With the per-type memory cleared, later template switches use each type's defaults,
            // except for the type that Load records again.
            settingTempOfTemplateType.Clear();
            Load(settingService.GetDefaultSetting());
            // Saves the reloaded defaults; ApplySetting does nothing while the user is logged out.
            this.ApplySetting(this);

        }

        protected virtual void Init()
        {
            Task.Run(() =>
            {
                // InitTemplates must fill configTemplates and categories before Load reads them,
                // and Load must finish before source settings are pushed and the event is set.
                this.InitTemplates();
                this.settingService.WaitReady();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Load(settingService.GetTemplateSetting());
                });
                this.InitObsSetting();
                this.waitInitTemplate.Set();
            });
        }

        /// <summary>
        /// 转换成界面可用的模板类
        /// 如果需要字段绑定
        /// 须需要实现INotifyPropertyChanged接口
        /// </summary>
        /// <param name="template"></param>
        protected virtual ITemplate Convert2TemplateView(ITemplate template)
        {
            return Template.Create(template);
        }

        protected virtual void InitTemplates()
        {
            this.templateService.WaitReady();
            var configuration = this.GetTemplateConfiguation(out var template);
            if (configuration != null)
            {
                // Conversion runs before the Online filter, so Online is read from the converted
                // object. If the configuration has no Templates, configTemplates stays null.
                this.configTemplates = configuration.Templates?.Select(Convert2TemplateView).Where(t => t.Online);
                var categories = configuration.Categories?.Select(t => TemplateCategory.Create(t));
                // Categories is the bound ObservableCollection, so categories are added on the UI
                // thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (categories == null)
                    {
                        return;
                    }
                    foreach (var category in categories)
                    {
                        this.categories.Add(category);
                    }
                });
            }

        }

        protected virtual void InitObsSetting()
        {
            this.obsSourceService.WaitReady();
            Application.Current.Dispatcher.Invoke(() => this.obsSourceService.SetSourceSetting());

        }

        protected virtual void SourceSettingHandler(object sender, EventArgs e)
        {
            // The out template comes from the template service. It is not the currentTemplate
            // field, which this local hides.
            var templateConfiguation = this.GetTemplateConfiguation(out var currentTemplate);
            if (currentTemplate != null)
            {
                var url = currentTemplate.Url;
                // Appends '&' when the URL already has a '?' and '?' otherwise, followed by the
                // configured HttpPort and the fixed t value; a URL without a query ends up as
                // …?port=<HttpPort>&t=<ticks>.
                url += $"{(url.Contains("?") ? "&" : "?")}port={this.appConfigure.HttpPort}&t={this.urlTimeSpan}";
                var width = currentTemplate.DefaultSize.Width;
                var height = currentTemplate.DefaultSize.Height;

                // Size is customSize; when it is non-null it overrides the template's default
                // size.
                var currentSize = this.Size;
                if (currentSize != null)
                {
                    width = currentSize.Width;
                    height = currentSize.Height;
                }

                this.obsSourceService.SetSource(templateConfiguation.SourceId, url, width, height);

            }
        }

        protected ITemplateConfiguation GetTemplateConfiguation(out ITemplate template)
        {
            return this.templateService.GetTemplateConfiguation(this, out template);
        }

      
        /// <summary>
        /// 原始大小;尺寸回滚到默认值
        /// </summary>
        /// <param name="obj"></param>
        protected virtual void OnResizeDefault(object obj)
        {
            if (currentTemplate == null)
            {
                return;
            }

            // Resets to the template's default size, clamped to _maxSize on each side with no
            // minimum. A 1920 by 500 default with a 1280 by 720 maximum becomes 1280 by 500, so
            // the aspect ratio can change.
            var templateSize = TemplateSize.Create(this.currentTemplate.DefaultSize);
            var width = templateSize.Width;
            var height = templateSize.Height;

            width = width > this._maxSize.Width ? this._maxSize.Width : width;
            height = height > this._maxSize.Height ? this._maxSize.Height : height;

            customSize = new TemplateSize(width, height);
            opacity = currentTemplate.Opacity;
            // The reset is stored in the per-type memory, so switching to another type and back
            // keeps it.
            TryAddOrUpdateTempSettingOfTemplateType(this.currentTemplate?.Type, (customSize, opacity));
            this.TriggerPropertyChanged(nameof(this.CurrentWidth));
            this.TriggerPropertyChanged(nameof(this.CurrentHeight));
            this.TriggerPropertyChanged(nameof(this.Opacity));
            // SetSourceSize resizes the source and then applies the setting.
            this.SetSourceSize();
        }

        protected void SetCustomWidth(double value)
        {
            // The bound double is truncated, so 640.9 becomes 640; the height keeps its current
            // value.
            this.SetSize((int)value, this.customSize.Height);
        }

        protected void SetCustomHeight(double value)
        {
            this.SetSize(this.customSize.Width,(int) value);
        }
        /// <summary>
        /// 设置大小
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        protected void SetSize(double width, double height)
        {
            // There is no clamping to the Min and Max properties here; values are stored as given
            // after truncation.
            customSize = new TemplateSize((int)width, (int)height);
            this.TryAddOrUpdateTempSettingOfTemplateType(this.currentTemplate?.Type, (this.customSize, this.Opacity));
            this.TriggerPropertyChanged(nameof(this.CurrentWidth));
            this.TriggerPropertyChanged(nameof(this.CurrentHeight));
            this.SetSourceSize();
        }

        protected void SetSourceSize()
        {
            // The source is resized only when the template service is ready and a configuration
            // exists, but ApplySetting runs in every case.
            if (templateService.IsReady)
            {
                var templateConfiguation = this.GetTemplateConfiguation(out var currentTemplate);
                if (templateConfiguation != null)
                {
                    this.obsSourceService.SetSize(templateConfiguation.SourceId, this.customSize.Width, this.customSize.Height);
                }
            }
            this.ApplySetting(null);
        }


        protected void SetOpacity(double opacity)
        {
            // Unlike the size setters, this does not push opacity to the source or apply the
            // setting; it only stores, notifies and remembers the value for the type.
            this.SetValue(ref this.opacity, opacity, nameof(Opacity));
            TryAddOrUpdateTempSettingOfTemplateType(this.currentTemplate?.Type, (this.customSize, this.Opacity));
        }

        public virtual void SetCurrentTemplate(ITemplate value)
        {
            // Ignored while logged out, so the bound selection keeps the previous template.
            if (!this.userService.IsLogin)
            {
                return;
            }

            if (value == null)
            {
                return;
            }

            // Must run before the field is replaced, because it compares the old template's Type
            // with the new one.
            this.SetSizeAndOpacityByType(this.currentTemplate, value);
            this.currentTemplate = value;
            this.obsSourceService.SetSourceSetting();
            this.ApplySetting(null);
            this.TriggerPropertyChanged(nameof(this.CurrentTemplate));
            this.TriggerPropertyChanged(nameof(this.CurrentWidth));
            this.TriggerPropertyChanged(nameof(this.CurrentHeight));
            this.TriggerPropertyChanged(nameof(this.Opacity));
        }
        /// <summary>
        /// There are four cases. A new template with no Type gets its defaults and nothing is
        /// remembered. The same Type keeps the current size and opacity. A remembered Type restores
        /// its stored values, without clamping to _maxSize. An unseen Type gets its defaults, which
        /// are then stored. Example: set type A to 800 by 600, switch to a new type B, then return
        /// to A, and 800 by 600 comes back.
        /// </summary>
        protected void SetSizeAndOpacityByType(ITemplate currentTemplate, ITemplate newTemplate) 
        {
            var oldType = currentTemplate.Type;
            var newType = newTemplate.Type;
            if (string.IsNullOrEmpty(newType)) 
            {
                //newTemplate类型为空，则切换到newTemplate
                customSize = TemplateSize.Create(newTemplate.DefaultSize);
                opacity = newTemplate.Opacity;
                return;
            }
            if (oldType == newType) 
            {
                //同一个类型，不用切换Size和Opacity
                return;
            }
            if(settingTempOfTemplateType.ContainsKey(newType))
            {
                customSize = settingTempOfTemplateType[newType].templateSize;
                opacity = settingTempOfTemplateType[newType].opacity;
            }
            else
            {
                customSize = TemplateSize.Create(newTemplate.DefaultSize);
                opacity = newTemplate.Opacity;
                this.TryAddOrUpdateTempSettingOfTemplateType(newType, (this.customSize, this.opacity));
            }

        }
        /// <summary>
        /// Per-type memory of the last size and opacity, keyed by template Type; null or empty
        /// types are never stored. For an existing type, a null size or opacity keeps the stored
        /// part. A new entry takes the size as given and turns a null opacity into 1, although
        /// every caller here passes an opacity.
        /// </summary>
        protected void TryAddOrUpdateTempSettingOfTemplateType(string type,(TemplateSize templateSize, double? opacity) item) 
        {
            if(string.IsNullOrEmpty(type))
            {
                return;
            }
            if (settingTempOfTemplateType.ContainsKey(type))
            {
                var oldItem = settingTempOfTemplateType[type];
                var templateSize = item.templateSize??oldItem.templateSize;
                var opacity = item.opacity.HasValue?item.opacity.GetValueOrDefault(): oldItem.opacity;
                settingTempOfTemplateType[type] = (templateSize, opacity);
            }
            else 
            {
                settingTempOfTemplateType.Add(type, (item.templateSize, item.opacity??1));
            }
        }


        /// <summary>
        /// Null is ignored. The category Id "all" lists every template in configTemplates; any
        /// other category lists only templates whose Id is in its TemplateList, in configTemplates
        /// order.
        /// </summary>
        protected void SetCurrentCategory(ITemplateCategory value)
        {
            if (value == null)
            {
                return;
            }
            this.category = value;
            this.TriggerPropertyChanged(nameof(this.Category));
            this._templates.Clear();
            this.configTemplates.Where(template => this.category.Id == "all" || this.category.TemplateList.Any(t => t == template.Id)).ToList()
                .ForEach(this._templates.Add);
            // The current template is looked up by Id in the refreshed list. If it is not in this
            // category, the field keeps the old object, even though Templates no longer contains
            // it.
            var matchingTemplate = this._templates.FirstOrDefault(t => t.Id == this.currentTemplate.Id);
            if (matchingTemplate != null)
            {
                this.currentTemplate = matchingTemplate;
            }

            // Only the view changes: no setting is applied and the source is not touched.
            this.TriggerPropertyChanged(nameof(this.CurrentTemplate));
        }

        /// <summary>
        /// When IsDouyinPlugin is true the configured maximum is transposed, so 1920 by 1080
        /// becomes 1080 by 1920; otherwise it is copied unchanged.
        /// </summary>
        protected TemplateSize GetMaxTemplateSizeForDy(ITemplateSize maxSize)
        {
            if (!this.IsDouyinPlugin())
            {
                return TemplateSize.Create(maxSize);
            }

            return new TemplateSize(maxSize.Height, maxSize.Width);
        }

        protected bool IsDouyinPlugin()
        {
            // True only when the application exposes command-line args, the app-name argument
            // equals the fixed value, and layoutMode is exactly the string 1.
            if (Application.Current is ICalabashApplication application)
            {
                var args = application.ServiceProvider.GetService<IAppCommandLineArgs>();
                if (args != null
                    && args.TryGetValue("--app-name", out var appName)
                    && appName == "douyin_plugin"
                    && args.TryGetValue("--layoutMode", out var layoutMode)
                    && layoutMode == "1")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds state from a saved setting. With a null setting, the first template and its
        /// default size are used and opacity stays as it was.
        /// </summary>
        public virtual void Load(ITemplateSetting setting)
        {
            // _templates is refilled with every template in configTemplates, not a category
            // subset.
            this._templates.Clear();
            this.configTemplates?.ToList().ForEach(this._templates.Add);
            var templateTemp = this._templates.FirstOrDefault();
            TemplateSize size = TemplateSize.Create(templateTemp?.DefaultSize);

            var config = this.GetTemplateConfiguation(out _);
            // Limits change only when the configuration has a MaxSize, and MinSize is taken at the
            // same time.
            if (config != null && config.MaxSize != null)
            {
                this._maxSize = this.GetMaxTemplateSizeForDy(config.MaxSize);
                this._minSize = TemplateSize.Create(config.MinSize);
            }

            if (setting != null)
            {
                this.SetValue(ref opacity, setting.Opacity, nameof(Opacity), false);

                size = TemplateSize.Create(setting.Size);

                //判断是否可用;无效的话，使用template中的数据
                templateTemp = this._templates.Where(p => p.Id == setting.TemplateId).FirstOrDefault();
                // A saved TemplateId that is not in the list falls back to the first template.
                if (templateTemp == null)
                {
                    templateTemp = this._templates.FirstOrDefault();
                }

                if (templateTemp != null)
                {
                    if (size == null)
                    {
                        size = TemplateSize.Create(templateTemp.DefaultSize);
                    }
                    // An opacity of exactly 0 counts as unset and is replaced by the template's
                    // opacity.
                    if (opacity == 0)
                    {
                        opacity = templateTemp.Opacity;
                    }
                }
                // Only the maximum is enforced, on each side: a saved 1500 by 400 with a 1280 by
                // 720 maximum loads as 1280 by 400. The minimum is checked for null but not
                // applied.
                if (size != null && this._maxSize != null && this._minSize != null)
                {
                    var width = size.Width;
                    var height = size.Height;
                    width = width > this._maxSize.Width ? this._maxSize.Width : width;
                    height = height > this._maxSize.Height ? this._maxSize.Height : height;

                    size = new TemplateSize(width, height);
                }
            }

            // Category is reset to the first category, and _templates is not filtered again.
            this.category = this.categories.FirstOrDefault();
            this.currentTemplate = templateTemp;
            this.customSize = size;
            // Stores the loaded size and opacity under the chosen template's Type.
            TryAddOrUpdateTempSettingOfTemplateType(templateTemp?.Type, (this.customSize, this.opacity));
            this.TriggerPropertyChanged(nameof(this.MaxWidth));
            this.TriggerPropertyChanged(nameof(this.MinWidth));
            this.TriggerPropertyChanged(nameof(this.MinHeight));
            this.TriggerPropertyChanged(nameof(this.MaxHeight));
            this.TriggerPropertyChanged(nameof(this.CurrentWidth));
            this.TriggerPropertyChanged(nameof(this.CurrentHeight));
            this.TriggerPropertyChanged(nameof(this.CurrentTemplate));
            this.TriggerPropertyChanged(nameof(this.Templates));
            this.TriggerPropertyChanged(nameof(this.Opacity));
            this.TriggerPropertyChanged(nameof(this.Category));
            // _changed is cleared and Changed is notified last, after all the other property
            // notifications.
            this._changed = false;
            this.TriggerPropertyChanged(nameof(Changed));
        }

        /// <summary>
        /// The parameter is not used. Nothing is saved while the user is logged out; otherwise
        /// settingService.Apply receives this view model.
        /// </summary>
        protected override void ApplySetting(object parameter)
        {
            if (!this.userService.IsLogin)
            {
                return;
            }
            this.settingService.Apply(this, true);
        }


        [Obfuscation(Exclude = true)]
        public double MinWidth
        {
            get { return this._minSize.Width; }
        }


        [Obfuscation(Exclude = true)]
        public double MaxWidth
        {
            get { return this._maxSize.Width; }
        }

        /// <summary>
        /// The setter goes through SetCustomWidth, so a width edit is truncated, stored per type,
        /// pushed to the source and applied.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public double CurrentWidth
        {
            get { return this.customSize.Width; }
            set
            {
                this.SetCustomWidth(value);
            }
        }

        [Obfuscation(Exclude = true)]
        public double MinHeight
        {
            get { return this._minSize.Height; }
        }

        [Obfuscation(Exclude = true)]
        public double MaxHeight
        {
            get { return this._maxSize.Height; }
        }


        [Obfuscation(Exclude = true)]
        public double CurrentHeight
        {
            get { return this.customSize.Height; }
            set
            {
                this.SetCustomHeight(value);
            }
        }

        public string TemplateId => this.CurrentTemplate?.Id;

        public ITemplateSize Size => this.customSize;

        [Obfuscation(Exclude = true)]
        public double Opacity
        {
            get => this.opacity;
            set
            {
                this.SetOpacity(value);
            }
        }

        [Obfuscation(Exclude = true)]
        public ITemplate CurrentTemplate
        {
            get { return this.currentTemplate; }
            set
            {
                // The setter runs SetCurrentTemplate, which ignores null and any change while the
                // user is logged out.
                this.SetCurrentTemplate(value);
            }
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<ITemplate> Templates
        {
            get { return this._templates; }
        }

        [Obfuscation(Exclude = true)]
        public ICommand ResizeDefault
        {
            get;
        }

        [Obfuscation(Exclude = true)]
        public ICommand Default
        {
            get;
        }

        [Obfuscation(Exclude = true)]
        public IEnumerable<ITemplateCategory> Categories
        {
            get { return this.categories; }
        }

        [Obfuscation(Exclude = true)]
        public ITemplateCategory Category
        {
            get { return this.category; }
            // Setting a category filters Templates again; a null value is ignored.
            set { this.SetCurrentCategory(value); }
        }


    }
}

/*
 * Template contracts: a provider loads the template configuration (sizes, templates, categories),
 * a service answers lookups for a setting, and a setting service stores the chosen
 * ITemplateSetting and raises SourceChanged.
 */
using Plugin.Abstract.Setting;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Abstract.Services.Template
{
    public interface ITemplateConfiguation
    {
        string SourceId { get; }
        ITemplateSize MaxSize { get; }
        ITemplateSize MinSize { get; }
        IEnumerable<ITemplate> Templates { get; }
        IEnumerable<ITemplateCategory> Categories { get; }
    }

    public interface ITemplatesProvider
    {
        /// <summary>
        /// A System.Type, not a template type string like ITemplate.Type.
        /// </summary>
        Type Type { get; }
        ITemplateConfiguation Configuation { get; }
        bool IsReady { get; }
        bool WaitReady(TimeSpan? timeout = null);
        Task<ITemplateConfiguation> GetTemplateConfiguation();
        /// <summary>
        /// Returns the configuration for the setting and, through the out parameter, the template
        /// the setting refers to.
        /// </summary>
        ITemplateConfiguation GetTemplateConfiguation(ITemplateSetting setting, out ITemplate template);
        string GetConfigUrl();
    }

    public interface ITemplateService
    {
        bool IsReady { get; }
        bool WaitReady(TimeSpan? timeout = null);
        ITemplateConfiguation GetTemplateConfiguation(ITemplateSetting setting, out ITemplate template);
    }

    public interface ITemplateSettingService
    {
        event Action SourceChanged;
        bool WaitReady(TimeSpan? timeout = null);
        ITemplateSetting GetTemplateSetting();
        ITemplateSetting GetDefaultSetting();
        /// <summary>
        /// save defaults to true, matching ISettingService.Apply.
        /// </summary>
        void Apply(IAppSetting setting, bool save = true);
    }

    public interface IDefaultTemplateSettingService : ITemplateSettingService
    {
    }
}

/*
 * Stores the changelog viewer's dismissal record in a local JSON file through the
 * LocalSettingProvider base. Saving replaces the record held in memory and writes it, and loading
 * reads the file asynchronously.
 */
using Calabash.Common;
using Plugin.Abstract;
using Plugin.Services;
using System.Threading.Tasks;

namespace Plugin.ChangelogViewer
{
    [Inject(LifetimeType.Singleton)]
    internal class ChangelogViewerRecordProvider : LocalSettingProvider<ChangelogViewerRecord>, IChangelogViewerRecordProvider
    {
        public ChangelogViewerRecordProvider(ILoggerProvider loggerProvider, IAppConfigure appConfigure, ISerializableService serializableService) : base(loggerProvider.GetLogger(nameof(ChangelogViewerRecordProvider)), appConfigure, serializableService)
        {
        }

        public override ChangelogViewerRecord GetDefaultSetting()
        {
            // With a null default there is nothing to write until SaveRecordDateTime supplies a
            // record, because Save2File returns early on a null setting.
            return null;
        }

        public void SaveRecordDateTime(ChangelogViewerRecord record)
        {
            this.setting = record;
            Save();
        }

        public async Task<ChangelogViewerRecord> LoadSettings()
        {
            // Reads the file directly instead of going through LoadSetting, so a missing or
            // unreadable file yields null, which the service treats as "show the changelog".
            return await LoadSettingFromFile();
        }

        protected override string GetFileName()
        {
            return "ChangelogViewerRecord.json";
        }
    }
}

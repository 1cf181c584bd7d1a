/*
 * The application's single hotkey registor, which reads its hotkeys from DefaultSettingProvider
 * and logs as DefaultHotKeyRegistor. Hotkey handlers must use its fixed Name as their RegistName
 * to receive its presses.
 */
using Calabash.Common;
using Plugin.Abstract.Services.HotKeys;
using Plugin.Abstract.Setting;
using Plugin.Purchase;


namespace Plugin.Services.Hotkeys
{
    [Inject(LifetimeType.Singleton)]
    public class DefaultHotKeyRegistor : BaseHotkeyRegistor, IHotKeyRegistor
    {
        public const string DefaultHotKeyRegistorName = "plugin.hotkey.registor.name";
        public DefaultHotKeyRegistor(
            ILoggerProvider loggerProvider,
            IHotKeyProvider hotKeyProvider,
            DefaultSettingProvider settingService,
            IHotKeyHandlerProvider handlesProvider) : base(loggerProvider.GetLogger("DefaultHotKeyRegistor"), hotKeyProvider, handlesProvider, settingService)
        {
        }

        public override string Name => DefaultHotKeyRegistorName;
    }
}

namespace Calabash.Plugin.Routes.Plugins
{
}

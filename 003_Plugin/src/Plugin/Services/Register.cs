/*
 * Immutable record of a plugin id, role and client id, reachable only through IRegister because
 * its properties are implemented explicitly.
 */
using Plugin.Abstract.Services;

namespace Plugin.Services
{
    class Register : IRegister
    {
        private readonly string plugin_id;
        private readonly string role;
        private readonly string client_id;

        public Register(string plugin_id, string role, string client_id)
        {
            this.plugin_id = plugin_id;
            this.role = role;
            this.client_id = client_id;
        }

        string IRegister.PluginId => this.plugin_id;

        string IRegister.Role => this.role;

        string IRegister.ClientId => this.client_id;
    }
}

/*
 * Extends Register with a source id, which is likewise exposed only through ISourceRegister.
 */
using Plugin.Abstract.Services;

namespace Plugin.Services
{
    class SourceRegister : Register, ISourceRegister
    {
        private readonly string source_id;

        public SourceRegister(string plugin_id, string role, string client_id, string source_id) : base(plugin_id, role, client_id)
        {
            this.source_id = source_id;
        }

        string ISourceRegister.SourceId => this.source_id;
    }
}

/*
 * Base for hotkey handlers that map hotkey names to actions: subclasses fill the map in Regist,
 * and Excute runs the action for a name or does nothing when the name is unknown.
 */
using Plugin.Abstract.Services.HotKeys;
using System;
using System.Collections.Generic;

namespace Plugin.Services.Hotkeys
{
    public abstract class HotKeyHandlerBase : IHotKeyHanlder
    {
        public abstract string RegistName { get; }

        protected IDictionary<string, Action> handlers = new Dictionary<string, Action>();
        public HotKeyHandlerBase()
        {
            // Regist runs from the base constructor, before any subclass constructor body, so it
            // can only rely on subclass state set by field initializers.
            Regist();
        }
        public virtual void Excute(string name)
        {
            if(handlers.TryGetValue(name, out Action value))
            {
                value();
            }
        }

        public abstract void Regist();

        protected void Register(string name, Action action)
        {
            // TryAdd keeps the first action for a name, and later registrations of the same name
            // are ignored.
            handlers.TryAdd(name, action);
        }
    }
}

/*
 * Types published on the message bus; the first four carry no data, and the error carries the
 * failing component's type name and its exception.
 */
using System;

namespace Calabash.Common.Messages
{
    public class AppStarting { }

    public class AppExiting { }

    /// <summary>
    /// 所有组件启动完成
    /// </summary>
    public class ComponetInitializeCompleted { }

    /// <summary>
    /// 组件启动失败
    /// </summary>
    public class ComponetInitializeError
    {
        public ComponetInitializeError(string componentName, Exception error)
        {
            ComponentName = componentName;
            Error = error;
        }

        public string ComponentName { get; }
        public Exception Error { get; }
    }
}

/*
 * Host settings in two groups: the identity and single-instance values, and the data folder and
 * HTTP port the services use.
 */
namespace Calabash.Common
{
    public interface IApplicationHostConfigure
    {
        string AppId { get; }
        string AppTitle { get; }
        /// <summary>
        /// 单实例互斥名；"&lt;name&gt;.ShowMainWindow" 是第二次启动时通知的事件
        /// </summary>
        string ApplicationMutexName { get; }
    }

    public interface IAppConfigure
    {
        string ApplicationDataPath { get; }
        int HttpPort { get; }
    }
}

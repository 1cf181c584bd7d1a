using System;

namespace Plugin.Abstract.Services.ObsPlus
{
    /// <summary>
    /// Base of the "data" bodies of the host's replies.
    /// </summary>
    public class ObsPlusResponseBody
    {
    }

    public interface IObsPlusMessageHandler
    {
        string CommandName { get; }
        void Handler(string jsonText);
    }

    public interface IObsPlusProvider
    {
        bool IsReady { get; }
        bool WaitReady(TimeSpan? timeout = null);
        void RequstLogin();
        void RequestCharge();
    }
}

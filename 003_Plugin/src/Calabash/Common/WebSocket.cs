/*
 * Contracts for the WebSocket side: a client that sends text or binary frames and reports its
 * closing, a handler told of connects, data and closes, and a register of handlers by business
 * key, whose list raises HandklerListChanged when it changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calabash.Common
{
    public enum MessageType
    {
        Text,
        Binary
    }

    public interface IWebSocketClient
    {
        string Id { get; }
        event EventHandler OnClosed;
        Task Close();
        Task Send(byte[] data, MessageType msgType);
    }

    public interface IWebSocketMessageHandler
    {
        void OnClientConnect(IWebSocketClient client);
        void OnCleintData(IWebSocketClient client, byte[] data, MessageType msgType);
        void OnClientClosed(IWebSocketClient client);
    }

    public interface IWebSocketMessageHandlerRegister
    {
        bool Register(string business_key, IWebSocketMessageHandler handler);
    }

    public interface IWebSocketBusinessKeyProvider
    {
        IReadOnlyDictionary<string, IWebSocketMessageHandler> Handklers { get; }
        event EventHandler HandklerListChanged;
    }
}

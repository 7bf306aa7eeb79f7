// Stand-in for the Fleck WebSocket server library, which NuGet does not serve here.
// Only the members that WebSocket.cs and TaxSyncWebSocketServer call; the protocol work is
// handed on to the served package WebSocketSharp-netstandard.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public enum LogLevel { Debug, Info, Warn, Error }

    public static class FleckLog
    {
        /// <summary>
        /// Nothing in this stub reads the level, so setting it changes no output, unlike Fleck,
        /// where it filters the log messages.
        /// </summary>
        public static LogLevel Level { get; set; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        void Send(string message);
        void Close();
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }

    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// supportDualStack is ignored here; Fleck uses it to listen for IPv4 and IPv6 on one
        /// socket.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location.TrimEnd('/'));
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            server.AddWebSocketService<Connection>("/", connection => config(connection));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        private class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            Action IWebSocketConnection.OnOpen { get; set; } = () => { };
            Action IWebSocketConnection.OnClose { get; set; } = () => { };
            Action<string> IWebSocketConnection.OnMessage { get; set; } = message => { };
            Action<Exception> IWebSocketConnection.OnError { get; set; } = ex => { };

            IWebSocketConnectionInfo IWebSocketConnection.ConnectionInfo => this;
            string IWebSocketConnectionInfo.Origin => Context.Origin;

            void IWebSocketConnection.Send(string message)
            {
                Send(message);
            }

            void IWebSocketConnection.Close()
            {
                Context.WebSocket.Close();
            }

            protected override void OnOpen() => ((IWebSocketConnection)this).OnOpen();
            protected override void OnClose(CloseEventArgs e) => ((IWebSocketConnection)this).OnClose();
            protected override void OnMessage(MessageEventArgs e) => ((IWebSocketConnection)this).OnMessage(e.Data);
            protected override void OnError(ErrorEventArgs e) => ((IWebSocketConnection)this).OnError(e.Exception);
        }
    }
}
